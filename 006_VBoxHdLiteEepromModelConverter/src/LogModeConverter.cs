/*
 * Maps the logging mode, start speed, stop delay and manual-override flag between
 * SystemSettingsEeprom and LogModeSettings. Writing produces a new struct that keeps the given
 * struct's orientation, serial settings and lap data but replaces the log fields.
 */
using VBoxHdLite.DataAccess;
using VBoxHdLite.Model;

namespace VBoxHdLite.EepromModelConverter
{
    internal static class LogModeConverter
    {
        internal static LogModeSettings ToLogModeDomain(this SystemSettingsEeprom systemSettingsStruct)
        {
            LoggingModeDomainEnum setLoggingMode;

            // Any stored value other than Always or Manual, including unknown ones, reads as
            // AutoStartStop.
            switch (systemSettingsStruct.LogMode)
            {
                case LoggingModeEnum.Always:
                    setLoggingMode = LoggingModeDomainEnum.Always;
                    break;
                case LoggingModeEnum.Manual:
                    setLoggingMode = LoggingModeDomainEnum.Manual;
                    break;
                default:
                    setLoggingMode = LoggingModeDomainEnum.AutoStartStop;
                    break;
            }

            return new LogModeSettings(setLoggingMode,
                systemSettingsStruct.StartLoggingSpeedKmH,
                systemSettingsStruct.StopLoggingDelaySeconds,
                systemSettingsStruct.DisableManualOverride != 0);
        }

        internal static SystemSettingsEeprom ToEeprom(this LogModeSettings domain, SystemSettingsEeprom systemSettingsEeprom)
        {
            var selectedLoggingMode = domain.SelectedLoggingMode switch
            {
                LoggingModeDomainEnum.Always => LoggingModeEnum.Always,
                LoggingModeDomainEnum.Manual => LoggingModeEnum.Manual,
                _ => LoggingModeEnum.AutoStartStop
            };

            // Orientation, serial settings and lap data are copied from the passed struct and the
            // last field is set to default. DomainConverter passes a fresh struct, so only the log
            // fields of the result are used there.
            return new SystemSettingsEeprom(systemSettingsEeprom.Orientation,
                selectedLoggingMode,
                domain.ManualOverideDisabled ? (byte)1 : (byte)0,
                domain.StartLoggingSpeedThresholdKpH,
                domain.StopLoggingStationaryDelaySeconds,
                systemSettingsEeprom.SerialSettings,
                systemSettingsEeprom.LapData,
                default);
        }
    }
}
