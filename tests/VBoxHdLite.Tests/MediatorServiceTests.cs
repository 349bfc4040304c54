using System.IO.Abstractions;
using Melmevo.DataSource;
using Microsoft.Practices.ServiceLocation;
using VBoxHdLite.CoreDomain.Model.CAN;
using VBoxHdLite.DataAccess;
using VBoxHdLite.EepromModelConverter.Metadata;
using VBoxHdLite.MediatorService;
using VBoxHdLite.Model;
using VBoxHdLite.Model.CAN;
using VBoxHdLite.Model.GNSS;

namespace VBoxHdLite.Tests
{
    public class MediatorServiceTests
    {
        private readonly CanDomainModel _canDomain;
        private readonly BaseMediatorService _mediator;

        public MediatorServiceTests()
        {
            HostLocator.Fresh();
            _canDomain = ServiceLocator.Current.GetInstance<CanDomainModel>();
            _mediator = (BaseMediatorService)ServiceLocator.Current.GetInstance<IMediatorService>();
        }

        private byte[] SaveExampleSettings()
        {
            var settings = _mediator.CreateNewDomainModel();
            settings.OrientationSettings.SelectedOrientationOption = OrientationValuesEnum.MelmevoInverted;
            settings.LogModeSettings.SelectedLoggingMode = LoggingModeDomainEnum.Manual;
            settings.LogModeSettings.StopLoggingStationaryDelaySeconds = 300;
            settings.SerialSettings.SelectedSerialApplication = SerialApplicationType.Development;
            settings.GnssSettings.GnssSystemsSettings.Add(new GnssSystemSettings(GnssSystemIdentifier.Galileo, 4, 8, 0, 0x0101_0001));
            settings.GnssSettings.LocalTimeOffset = TimeSpan.FromHours(-5);
            settings.LapTimingSettings.CircuitName = "Test Circuit";
            settings.LapTimingSettings.Splits.Add(Make.Gate(SplitType.StartFinish, 3122.5));
            _canDomain.Acknowledgement = true;
            _canDomain.Multiplexors.Add(Make.Plain("Page", 0x100, isMultiplexor: true));
            _canDomain.Signals.Add(Make.Plain("OilTemp", 0x200));
            return _mediator.SaveToByteArray(settings);
        }

        [Fact]
        public void SettingsSurviveTheEncryptedByteImage()
        {
            var image = SaveExampleSettings();
            _canDomain.Clear();

            SettingsModel loaded = ((IMediatorService)_mediator).LoadFromByteArray(image);

            Assert.Equal(OrientationValuesEnum.MelmevoInverted, loaded.OrientationSettings.SelectedOrientationOption);
            Assert.Equal(LoggingModeDomainEnum.Manual, loaded.LogModeSettings.SelectedLoggingMode);
            Assert.Equal(300, loaded.LogModeSettings.StopLoggingStationaryDelaySeconds);
            Assert.Equal(SerialApplicationType.Development, loaded.SerialSettings.SelectedSerialApplication);
            var galileo = loaded.GnssSettings.GnssSystemsSettings[0];
            Assert.Equal((GnssSystemIdentifier.Galileo, 8, 0x0101_0001u), (galileo.SystemIdentifier, (int)galileo.MaxTrack, galileo.ConfigFlag));
            Assert.Equal(TimeSpan.FromHours(-5), loaded.GnssSettings.LocalTimeOffset);
            Assert.Equal("Test Circuit", loaded.LapTimingSettings.CircuitName);
            Assert.Equal(3122.5, loaded.LapTimingSettings.Splits.Single().LatitudeMinutes.ToDouble(), 4);
            Assert.True(loaded.CanSettings.BusSettings.Acknowledgement);
            Assert.Equal("Page", loaded.CanSettings.ChannelSettings.Multiplexors[0].Name);
            Assert.Equal("OilTemp", loaded.CanSettings.ChannelSettings.Channels[0].Name);
            // Loading pushes the signals into the shared CAN domain again.
            Assert.Equal("OilTemp", _canDomain.Signals.Single().Name);
        }

        [Fact]
        public void DamagedImageGivesNewDefaultSettings()
        {
            var image = SaveExampleSettings();
            image[100] ^= 0x01;

            var loaded = ((IMediatorService)_mediator).LoadFromByteArray(image);

            Assert.Equal(OrientationValuesEnum.Standard, loaded.OrientationSettings.SelectedOrientationOption);
            Assert.Empty(loaded.LapTimingSettings.Splits);
            Assert.Empty(_canDomain.Signals);
        }

        [Fact]
        public void SignalNamesAreReadFromAnRlcFileWithoutDecrypting()
        {
            var path = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.rlc");
            File.WriteAllBytes(path, SaveExampleSettings());
            try
            {
                var root = new DataAccessProvider(new FileSystem()).LoadFromFile(path);

                var metadata = root.Value.SoftwareMetadata.GetStandAloneSignalMetadatas();

                Assert.Equal(new[] { ("Page", true), ("OilTemp", false) }, metadata.Select(m => (m.Name, m.IsMultiplexor)));
                Assert.Equal("degC", metadata[1].Units);
                Assert.Null(new DataAccessProvider(new FileSystem()).LoadFromFile(path + ".missing"));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
