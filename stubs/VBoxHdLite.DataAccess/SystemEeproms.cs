// Replacement written for this project: the outside library cannot be had.
// The byte layout is this replacement's own (Pack = 1); the callers fix only the field set.
using System.Runtime.InteropServices;
using VBoxHdLite.DataAccess.CAN;
using VBoxHdLite.DataAccess.GNSS;
using VBoxHdLite.DataAccess.LapTiming;

namespace VBoxHdLite.DataAccess
{
    public enum OrientationEnum : byte { Standard, Inverted, MelmevoInverted }

    public enum LoggingModeEnum : byte { Always, Manual, AutoStartStop }

    public enum SerialSettingEnum : byte { Gen, Dev }

    /// <summary>
    /// Device system settings: orientation, logging mode, serial output and the lap-timing gates.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SystemSettingsEeprom
    {
        public SystemSettingsEeprom(OrientationEnum orientation, LoggingModeEnum logMode, byte disableManualOverride, byte startLoggingSpeedKmH,
            ushort stopLoggingDelaySeconds, SerialSettingEnum serialSettings, LapTimingEeprom lapData, uint reserved)
        {
            Orientation = orientation;
            LogMode = logMode;
            DisableManualOverride = disableManualOverride;
            StartLoggingSpeedKmH = startLoggingSpeedKmH;
            StopLoggingDelaySeconds = stopLoggingDelaySeconds;
            SerialSettings = serialSettings;
            LapData = lapData;
            Reserved = reserved;
        }

        public OrientationEnum Orientation { get; }
        public LoggingModeEnum LogMode { get; }
        public byte DisableManualOverride { get; }
        public byte StartLoggingSpeedKmH { get; }
        public ushort StopLoggingDelaySeconds { get; }
        public SerialSettingEnum SerialSettings { get; }
        public LapTimingEeprom LapData { get; }
        public uint Reserved { get; }
    }

    /// <summary>
    /// The settings payload of a configuration image; it is stored encrypted.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SettingsConfigurationStruct
    {
        public SettingsConfigurationStruct(GnssEeprom gnssConfig, CanEeprom canStructure, SystemSettingsEeprom systemSettings)
        {
            GnssConfig = gnssConfig;
            CanStructure = canStructure;
            SystemSettings = systemSettings;
        }

        public GnssEeprom GnssConfig { get; }
        public CanEeprom CanStructure { get; }
        public SystemSettingsEeprom SystemSettings { get; }
    }
}
