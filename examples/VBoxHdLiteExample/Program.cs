// Example for this project: does the host program's part around the device-settings libraries.
using GalaSoft.MvvmLight.Ioc;
using Melmevo.DataSource;
using Microsoft.Practices.ServiceLocation;
using VBoxHdLite;
using VBoxHdLite.CoreDomain.Model.CAN;
using VBoxHdLite.MediatorService;
using VBoxHdLite.Model;
using VBoxHdLite.Model.CAN;

HostLocator.Start();
var canDomain = ServiceLocator.Current.GetInstance<CanDomainModel>();
var mediator = (BaseMediatorService)ServiceLocator.Current.GetInstance<IMediatorService>();

// Default settings, then what a user would change in the settings views.
var settings = mediator.CreateNewDomainModel();
settings.OrientationSettings.SelectedOrientationOption = OrientationValuesEnum.Inverted;
settings.LogModeSettings.SelectedLoggingMode = LoggingModeDomainEnum.AutoStartStop;
settings.LogModeSettings.StartLoggingSpeedThresholdKpH = 20;
settings.LapTimingSettings.CircuitName = "Example Park";
settings.LapTimingSettings.Splits.Add(new SplitPoint(SplitType.StartFinish, "Start/Finish",
    new LongitudeMinutes(-61.25), new LatitudeMinutes(3122.5), new LongitudeMinutes(-61.26), new LatitudeMinutes(3122.49)));

// The host's CAN view picks signals into the shared CAN domain; the settings pull them from there.
canDomain.BaudRate = BaudRateOptionsEnum.Baud1M;
canDomain.Signals.Add(new UnencryptedCanSignal(UnencryptedSignalFlags.Valid, 8, 16, 0x3E8, 8, MultiplexorType.None, null,
    1, 0, 8, 0, "Gear", "Drivetrain", "", "Example ECU", SourceType.User, false, false, false));
canDomain.Signals.Add(new UnencryptedCanSignal(UnencryptedSignalFlags.Valid, 16, 0, 0x1F0, 8, MultiplexorType.None, null,
    0.25f, 0, 16000, 0, "EngineSpeed", "Engine", "rpm", "Example ECU", SourceType.User, false, false, false));

byte[] image = mediator.SaveToByteArray(settings);
Console.WriteLine($"Saved settings image: {image.Length} bytes (settings encrypted)");

SettingsModel loaded = ((IMediatorService)mediator).LoadFromByteArray(image);
var startFinish = loaded.LapTimingSettings.Splits[0];
Console.WriteLine($"Orientation: {loaded.OrientationSettings.SelectedOrientationOption}");
Console.WriteLine($"Log mode: {loaded.LogModeSettings.SelectedLoggingMode}, start above {loaded.LogModeSettings.StartLoggingSpeedThresholdKpH} km/h");
Console.WriteLine($"Circuit: {loaded.LapTimingSettings.CircuitName}, {startFinish.Type} at lat {startFinish.LatitudeMinutes.ToDouble()}', lon {startFinish.LongitudeMinutes.ToDouble()}', gate {loaded.LapTimingSettings.GateWidthMetres} m");
Console.WriteLine($"CAN bus: {(int)loaded.CanSettings.BusSettings.BaudRate} bit/s");
foreach (IUnencryptedCanSignal signal in loaded.CanSettings.ChannelSettings.Channels.Where(s => s != null))
{
    Console.WriteLine($"CAN signal: {signal.Name} [{signal.Units}] ID 0x{signal.ID:X}, bits {signal.StartBit}+{signal.Length}, x{signal.Factor}");
}

// A damaged image is refused and the mediator hands back new default settings.
image[40] ^= 0xFF; // a byte of the encrypted settings
var fallback = ((IMediatorService)mediator).LoadFromByteArray(image);
Console.WriteLine($"Damaged image: loaded as defaults (orientation {fallback.OrientationSettings.SelectedOrientationOption})");

/// <summary>The host's locator: the library's registrations plus the shared CAN domain and its mapper.</summary>
internal class HostLocator : Locator
{
    public static void Start() => instance = new HostLocator();

    protected override void RegisterTypes()
    {
        base.RegisterTypes();
        SimpleIoc.Default.Register<CanDomainModel>();
        SimpleIoc.Default.Register<ICanDomainToViewModelMapper, CanDomainToViewModelMapper>();
    }
}
