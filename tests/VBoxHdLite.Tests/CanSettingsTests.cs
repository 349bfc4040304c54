using VBoxHdLite.CoreDomain.Model.CAN;
using VBoxHdLite.Model.CAN;

namespace VBoxHdLite.Tests
{
    public class CanSettingsTests
    {
        [Fact]
        public void BusAndSignalsFollowTheSharedDomain()
        {
            var domain = new CanDomainModel();
            var mapper = new CanDomainToViewModelMapper(domain);
            var signals = new CanSignalsSettings(new ICanSignal[0], new ICanSignal[] { Make.Plain("Gear", 0x10) });

            var settings = new CanSettings(new CanBusSettings(BaudRateOptionsEnum.Baud250k, true, false), signals, mapper, true);

            Assert.Equal((BaudRateOptionsEnum.Baud250k, true), (domain.BaudRate, domain.Termination));
            Assert.Equal("Gear", domain.Signals.Single().Name);

            domain.BaudRate = BaudRateOptionsEnum.Baud1M;
            domain.Signals.Add(Make.Plain("Rpm", 0x20));
            domain.VehicleDatabaseVersion = "2.1";
            settings.UpdateLiteCanBusSettings();
            settings.UpdateLiteCanSignals();

            Assert.Equal(BaudRateOptionsEnum.Baud1M, settings.BusSettings.BaudRate);
            Assert.Equal(new[] { "Gear", "Rpm" }, settings.ChannelSettings.Channels.Where(s => s != null).Select(s => s.Name));
            Assert.Equal("2.1", settings.VehicleDatabaseVersion);
        }

        [Fact]
        public void ContainerConstructorDoesNotPushSignals()
        {
            var domain = new CanDomainModel();
            domain.Signals.Add(Make.Plain("Kept", 0x10));
            var signals = new CanSignalsSettings(new ICanSignal[0], new ICanSignal[] { Make.Plain("NotPushed", 0x20) });

            _ = new CanSettings(new CanBusSettings(), signals, new CanDomainToViewModelMapper(domain));

            Assert.Equal("Kept", domain.Signals.Single().Name);
        }
    }
}
