using GalaSoft.MvvmLight.Ioc;
using Melmevo.DataSource;
using VBoxHdLite.CoreDomain.Model.CAN;
using VBoxHdLite.Model;
using VBoxHdLite.Model.CAN;
using VBoxHdLite.Model.GNSS;
using VBoxHdLite.Model.LapTiming;

// The Locator fills the process-wide SimpleIoc.Default: tests must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VBoxHdLite.Tests
{
    /// <summary>The host's locator: the library's registrations plus the shared CAN domain and its mapper.</summary>
    internal class HostLocator : Locator
    {
        public static Locator Fresh()
        {
            instance ??= new HostLocator();
            instance.Reset();
            return instance;
        }

        protected override void RegisterTypes()
        {
            base.RegisterTypes();
            SimpleIoc.Default.Register<CanDomainModel>();
            SimpleIoc.Default.Register<ICanDomainToViewModelMapper, CanDomainToViewModelMapper>();
        }
    }

    internal static class Make
    {
        public static UnencryptedCanSignal Plain(string name, int id, bool isMultiplexor = false, bool isIdExtended = false) =>
            new UnencryptedCanSignal(UnencryptedSignalFlags.Valid | UnencryptedSignalFlags.Signed, 12, 4, id, 8,
                isMultiplexor ? MultiplexorType.Multiplexor : MultiplexorType.None, null, 0.5f, -10, 500, -10,
                name, "Engine", "degC", "ECU", SourceType.Bosch, isMultiplexor, false, isIdExtended);

        public static EncryptedCanSignal Encrypted(string name) =>
            new EncryptedCanSignal(Enumerable.Range(1, 40).Select(i => (byte)i).ToArray(), 0.1f, 0, 300, 0,
                name, "Chassis", "km/h", "Vehicle database", SourceType.Conti, false, true, false);

        public static SettingsModel Settings(ICanDomainToViewModelMapper mapper, params SplitPoint[] splits) =>
            new SettingsModel(new OrientationSettings(), new LogModeSettings(), new GnssSettings(new GnssPreambleSettings()),
                new CanSettings(new CanBusSettings(), new CanSignalsSettings(), mapper), new SerialSettings(),
                new LapTimingSettingsModel(splits.ToList(), 12.5, 1, 2, false, "Test Circuit"));

        public static SplitPoint Gate(SplitType type, double latitude) =>
            new SplitPoint(type, string.Empty, new LongitudeMinutes(-61.25), new LatitudeMinutes(latitude), new LongitudeMinutes(-61.26), new LatitudeMinutes(latitude - 0.01));
    }
}
