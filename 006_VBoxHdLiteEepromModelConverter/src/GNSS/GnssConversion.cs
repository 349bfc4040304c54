/*
 * Converts the GNSS configuration block, made of a preamble, per-system configs, leap seconds and
 * a local time offset, between EEPROM and domain form. It delegates the preamble and each system
 * entry to their own converters.
 */
using System;
using System.Linq;
using VBoxHdLite.DataAccess;
using VBoxHdLite.DataAccess.GNSS;
using VBoxHdLite.Model.GNSS;

namespace VBoxHdLite.EepromModelConverter.GNSS
{
    internal static class GnssConversion
    {
        internal static GnssSettings ToDomain(this GnssEeprom eeprom)
        {
            var gnssSystemSettings = eeprom.gnssSystemConfigs.Select(x => x.ToDomain()).ToList();
            // The leap time is stored in milliseconds and divided by 1000 for the domain. The
            // offset is stored as integer milliseconds and becomes a TimeSpan.
            return new GnssSettings(eeprom.gnssPreamble.ToDomain(), gnssSystemSettings, eeprom.leapTimeMs / 1000, new TimeSpan(0, 0, 0, 0, eeprom.localTimeOffsetMilliseconds));
        }

        internal static GnssEeprom ToEeprom(this GnssSettings settings)
        {
            // The system list is handed to the helper together with the field name and a default
            // entry, so it can be shaped to that marshaled array field. On the way back, 18 leap
            // seconds are stored as 18000, and a +1 hour offset as 3600000.
            return new GnssEeprom()
            {
                gnssSystemConfigs = ConversionHelperFunctions.FitToMarshaledArray<GnssEeprom, GnssSystemEeprom>(nameof(GnssEeprom.gnssSystemConfigs),
                                            settings.GnssSystemsSettings
                                            .Select(x => x.ToEeprom())
                                            .ToArray(),
                                            default(GnssSystemEeprom)),

                gnssPreamble = settings.GnssPreamble.ToEeprom(),
                leapTimeMs = settings.LeapSeconds * 1000,
                localTimeOffsetMilliseconds = (int)Math.Round(settings.LocalTimeOffset.TotalMilliseconds),
            };
        }
    }
}
