// Replacement written for this project: the outside library cannot be had.
using GalaSoft.MvvmLight.Ioc;
using VBoxHdLite.Model.CAN;
using VBoxHdLite.Model.GNSS;
using VBoxHdLite.Model.LapTiming;

namespace VBoxHdLite.Model
{
    /// <summary>All settings of the device, as the settings views edit them.</summary>
    public class SettingsModel
    {
        public SettingsModel(OrientationSettings orientationSettings, LogModeSettings logModeSettings, GnssSettings gnssSettings, CanSettings canSettings,
            SerialSettings serialSettings, LapTimingSettingsModel lapTimingSettings)
        {
            OrientationSettings = orientationSettings;
            LogModeSettings = logModeSettings;
            GnssSettings = gnssSettings;
            CanSettings = canSettings;
            SerialSettings = serialSettings;
            LapTimingSettings = lapTimingSettings;
        }

        public OrientationSettings OrientationSettings { get; }
        public LogModeSettings LogModeSettings { get; }
        public GnssSettings GnssSettings { get; }
        public CanSettings CanSettings { get; }
        public SerialSettings SerialSettings { get; }
        public LapTimingSettingsModel LapTimingSettings { get; }
    }

    public enum OrientationValuesEnum { Standard, Inverted, MelmevoInverted }

    public class OrientationSettings
    {
        [PreferredConstructor]
        public OrientationSettings() : this(OrientationValuesEnum.Standard)
        {
        }

        public OrientationSettings(OrientationValuesEnum selectedOrientationOption)
        {
            SelectedOrientationOption = selectedOrientationOption;
        }

        public OrientationValuesEnum SelectedOrientationOption { get; set; }
    }

    public enum LoggingModeDomainEnum { Always, Manual, AutoStartStop }

    public class LogModeSettings
    {
        [PreferredConstructor]
        public LogModeSettings() : this(LoggingModeDomainEnum.Always, 0, 0, false)
        {
        }

        public LogModeSettings(LoggingModeDomainEnum selectedLoggingMode, byte startLoggingSpeedThresholdKpH, ushort stopLoggingStationaryDelaySeconds, bool manualOverideDisabled)
        {
            SelectedLoggingMode = selectedLoggingMode;
            StartLoggingSpeedThresholdKpH = startLoggingSpeedThresholdKpH;
            StopLoggingStationaryDelaySeconds = stopLoggingStationaryDelaySeconds;
            ManualOverideDisabled = manualOverideDisabled;
        }

        public LoggingModeDomainEnum SelectedLoggingMode { get; set; }
        /// <summary>Speed above which automatic logging starts.</summary>
        public byte StartLoggingSpeedThresholdKpH { get; set; }
        /// <summary>Time standing still after which automatic logging stops.</summary>
        public ushort StopLoggingStationaryDelaySeconds { get; set; }
        public bool ManualOverideDisabled { get; set; }
    }

    public enum SerialApplicationType { GeneralLog, Development }

    public class SerialSettings
    {
        [PreferredConstructor]
        public SerialSettings() : this(SerialApplicationType.GeneralLog)
        {
        }

        public SerialSettings(SerialApplicationType selectedSerialApplication)
        {
            SelectedSerialApplication = selectedSerialApplication;
        }

        public SerialApplicationType SelectedSerialApplication { get; set; }
    }
}
