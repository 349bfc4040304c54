/*
 * Copies one GNSS system's settings field for field between the EEPROM entry and the domain
 * object, casting the system identifier between a byte and the enum.
 */
using VBoxHdLite.DataAccess.GNSS;
using VBoxHdLite.Model.GNSS;

namespace VBoxHdLite.EepromModelConverter.GNSS
{
    internal static class GnssSystemConversion
    {
        internal static GnssSystemSettings ToDomain(this GnssSystemEeprom eeprom)
        {
            // No range checks apply, so min and max tracking counts pass through as stored.
            return new GnssSystemSettings((GnssSystemIdentifier)eeprom.systemIdentifier, eeprom.minTrackingChannels, eeprom.maxTrackingChannls, eeprom.reserved, eeprom.configFlag);
        }

        internal static GnssSystemEeprom ToEeprom(this GnssSystemSettings settings)
        {
            return new GnssSystemEeprom()
            {
                systemIdentifier = (byte)settings.SystemIdentifier,
                minTrackingChannels = settings.MinTrack,
                maxTrackingChannls = settings.MaxTrack,
                reserved = settings.Reserved,
                configFlag = settings.ConfigFlag
            };
        }
    }
}
