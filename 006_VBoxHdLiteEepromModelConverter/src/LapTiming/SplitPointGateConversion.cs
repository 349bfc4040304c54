/*
 * Converts a single split point to or from an EEPROM gate record. Coordinates in minutes are
 * scaled by 10^5 into rounded integers and back. The domain split type maps to a gate type, and
 * non-None gates are flagged to use width distances and rotation. Gate width and ignore count are
 * only written here; reading a gate back restores its type and coordinates but no name, width or
 * count.
 */
using System;
using System.Globalization;
using VBoxHdLite.DataAccess.LapTiming;
using VBoxHdLite.DataAccess;
using Melmevo.DataSource;

namespace VBoxHdLite.EepromModelConverter.LapTiming
{
    internal static class SplitPointGateConversion
    {
        internal static GateConfigEeprom ToEeprom(this SplitPoint splitDomainModel, double gateWidthMetres, int ignoreCount)
        {
            var currentCulture = CultureInfo.CurrentCulture;
            var longitude = (int)Math.Round(splitDomainModel.LongitudeMinutes.ToDouble(currentCulture) * Math.Pow(10, 5));
            var previousLongitude = (int)Math.Round(splitDomainModel.LongitudeMinutesMinus10.ToDouble(currentCulture) * Math.Pow(10, 5));
            var latitude = (int)Math.Round(splitDomainModel.LatitudeMinutes.ToDouble(currentCulture) * Math.Pow(10, 5));
            var previousLatitude = (int)Math.Round(splitDomainModel.LatitudeMinutesMinus10.ToDouble(currentCulture) * Math.Pow(10, 5));

            var gateType = SplitTypeToEnumGateType(splitDomainModel);
            // None gates carry no flags at all.
            var flags = gateType != EepromGateType.None ? EepromGateFlags.UseWidthDistances | EepromGateFlags.IsRotated : EepromGateFlags.None;

            // The width goes from metres to rounded millimetres, so 12.5 becomes 12500. The ignore
            // count is stored in a single byte.
            return new GateConfigEeprom(gateType, (byte)ignoreCount, flags, (int)Math.Round(gateWidthMetres * 1000), latitude, longitude, previousLatitude, previousLongitude);
        }

        private static EepromGateType SplitTypeToEnumGateType(SplitPoint splitDomainModel)
        {
            // Only Split1 among the split types has a gate type; any other split type is written
            // as None.
            return splitDomainModel.Type switch
            {
                SplitType.Finish => EepromGateType.Finish,
                SplitType.Split1 => EepromGateType.Split1,
                SplitType.StartFinishStartOnly => EepromGateType.StartOnly,
                SplitType.StartFinish => EepromGateType.StartFinish,
                _ => EepromGateType.None,
            };
        }

        internal static SplitPoint ToSplitPoint(this GateConfigEeprom eeprom)
        {
            // Dividing by 10^5 inverts the scaling above, so 312346 becomes 3.12346 minutes.
            return new SplitPoint(ToSplitType(eeprom.Type), string.Empty, new LongitudeMinutes(eeprom.LongitudeMinutesx10E5 / Math.Pow(10, 5)), new LatitudeMinutes(eeprom.LatitudeMinutesx10E5 / Math.Pow(10, 5)), new LongitudeMinutes(eeprom.PreviousLongitudeMinutesx10E5 / Math.Pow(10, 5)), new LatitudeMinutes(eeprom.PreviousLatitudeMinutesx10E5 / Math.Pow(10, 5)));
        }

        internal static SplitType ToSplitType(this EepromGateType gateType)
        {
            // Any unlisted gate type, including None, reads back as SplitType.None.
            return gateType switch
            {
                EepromGateType.StartOnly => SplitType.StartFinishStartOnly,
                EepromGateType.Finish => SplitType.Finish,
                EepromGateType.Split1 => SplitType.Split1,
                EepromGateType.StartFinish => SplitType.StartFinish,
                _ => SplitType.None,
            };
        }
    }
}
