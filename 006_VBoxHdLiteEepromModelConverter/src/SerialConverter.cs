/*
 * Maps the serial port application between the EEPROM enum and the domain settings, with
 * Development as the fallback in both directions.
 */
using VBoxHdLite.DataAccess;
using VBoxHdLite.Model;

namespace VBoxHdLite.EepromModelConverter
{
    internal static class SerialConverter
    {
        internal static SerialSettings ToDomain(this SerialSettingEnum eepromEnum)
        {
            switch (eepromEnum)
            {
                case SerialSettingEnum.Gen:
                    return new SerialSettings(SerialApplicationType.GeneralLog);
                case SerialSettingEnum.Dev:
                // Dev and any unrecognised stored value both give Development.
                default:
                    return new SerialSettings(SerialApplicationType.Development);
            }
        }

        internal static SerialSettingEnum ToEeprom(this SerialSettings domain)
        {
            // Every domain value other than GeneralLog is written as Dev.
            return domain.SelectedSerialApplication switch
            {
                SerialApplicationType.GeneralLog => SerialSettingEnum.Gen,
                _ => SerialSettingEnum.Dev,
            };
        }
    }
}
