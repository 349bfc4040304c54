/*
 * Copies the GNSS preamble's four values, namely message version, available and used tracking
 * channel counts and config block count, one to one between EEPROM and domain form.
 */
using VBoxHdLite.DataAccess.GNSS;
using VBoxHdLite.Model.GNSS;

namespace VBoxHdLite.EepromModelConverter.GNSS
{
    internal static class PreambleConversion
    {
        internal static GnssPreambleSettings ToDomain(this GnssPreambleEeprom eeprom)
        {
            // Nothing here checks the config block count against the number of system entries
            // actually held in the GNSS struct.
            return new GnssPreambleSettings(eeprom.messageVersion, eeprom.numberOfTrackingChannelsAvailable, eeprom.numberOfTrackingChannelstoUse, eeprom.numConfigBlocks);
        }

        internal static GnssPreambleEeprom ToEeprom(this GnssPreambleSettings preambleSettings)
        {
            return new GnssPreambleEeprom()
            {
                messageVersion = preambleSettings.MessageVersion,
                numberOfTrackingChannelsAvailable = preambleSettings.NumberOfTrackingChannelsAvailable,
                numberOfTrackingChannelstoUse = preambleSettings.NumberOfTrackingChannelsToUse,
                numConfigBlocks = preambleSettings.ConfigBlockCount,
            };
        }
    }
}
