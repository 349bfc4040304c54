/*
 * Converts lap timing between the EEPROM struct, with its fixed StartFinish and Finish gates and a
 * fixed-length Splits array, and the domain model's flat list of split points. Reading keeps only
 * gates whose coordinates are set and takes gate width and ignore counts from the start and finish
 * gates. Writing picks out the start/finish and finish points and writes zero-coordinate gates
 * where they are missing. It then pads the remaining splits to the array length and returns the
 * circuit name as UTF-8 bytes for the software metadata.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using VBoxHdLite.DataAccess;
using VBoxHdLite.DataAccess.LapTiming;
using VBoxHdLite.Model;
using VBoxHdLite.Model.LapTiming;

namespace VBoxHdLite.EepromModelConverter.LapTiming
{
    internal static class LapTimingConversion
    {
        internal static LapTimingSettingsModel ToDomain(this LapTimingEeprom eeprom, byte[] circuitName)
        {
            List<Melmevo.DataSource.SplitPoint> splitPoints = new List<Melmevo.DataSource.SplitPoint>();

            // The list order is start/finish, then finish, then splits, whatever order they had on
            // the device.
            if (IsSet(eeprom.StartFinish))
            {
                splitPoints.Add(SplitPointGateConversion.ToSplitPoint(eeprom.StartFinish));
            }
            if (IsSet(eeprom.Finish))
            {
                splitPoints.Add(SplitPointGateConversion.ToSplitPoint(eeprom.Finish));
            }

            foreach (GateConfigEeprom config in eeprom.Splits)
            {
                // Reading stops at the first unset split, so any set entries after a gap are
                // dropped.
                if (!IsSet(config)) { break; }
                splitPoints.Add(SplitPointGateConversion.ToSplitPoint(config));
            }

            bool isStartFinishStartOnly = eeprom.StartFinish.Type == EepromGateType.StartOnly;
            // The width is stored in millimetres, so 12000 becomes 12.0 m. A stored 0 falls back
            // to 25 m.
            double gateWidth = (double)eeprom.StartFinish.GateWidth_mm / 1000;
            return new LapTimingSettingsModel(splitPoints, gateWidth != 0 ? gateWidth : 25, eeprom.StartFinish.IgnorePassesCount, eeprom.Finish.IgnorePassesCount, isStartFinishStartOnly, circuitName.AsStringAndTrim());
        }

        private static bool IsSet(this GateConfigEeprom value)
        {
            // A gate counts as set only when both latitude and longitude are nonzero, which makes
            // the zero-coordinate placeholders written below read back as absent.
            return value.LatitudeMinutesx10E5 != 0 && value.LongitudeMinutesx10E5 != 0;
        }

        internal static (LapTimingEeprom Eeprom, byte[] Metadata) ToEepromWithMetadata(this LapTimingSettingsModel settings)
        {
            var startFinish = settings.Splits.FirstOrDefault(x => x.Type == Melmevo.DataSource.SplitType.StartFinish || x.Type == Melmevo.DataSource.SplitType.StartFinishStartOnly);
            var finish = settings.Splits.FirstOrDefault(x => x.Type == Melmevo.DataSource.SplitType.Finish);
            var arraySplitLength = ConversionHelperFunctions.GetMarshalArrayLength<LapTimingEeprom>(nameof(LapTimingEeprom.Splits));
            // Every point that is not start/finish, start-only or finish is treated as a split,
            // keeping only as many as the marshaled array holds.
            var splits = settings.Splits.Where(x => x.Type != Melmevo.DataSource.SplitType.StartFinish && x.Type != Melmevo.DataSource.SplitType.StartFinishStartOnly && x.Type != Melmevo.DataSource.SplitType.Finish).Take(arraySplitLength).ToList();

            // A missing start or finish gate is written as a zero-coordinate gate of width 0 that
            // keeps its ignore count. Splits are padded with None entries so the array is exactly
            // full; with a length of 10 and three splits, seven None gates follow. Those None
            // gates get width and ignore count 0, while real splits use the start line ignore
            // count.
            var lapTimingStruct = new LapTimingEeprom
            {
                StartFinish = startFinish is not null ? startFinish.ToEeprom(settings.GateWidthMetres, settings.IgnoreStartLineCount) : new Melmevo.DataSource.SplitPoint(settings.IsStartFinishStartOnly ? Melmevo.DataSource.SplitType.StartFinishStartOnly : Melmevo.DataSource.SplitType.StartFinish, string.Empty, new Melmevo.DataSource.LongitudeMinutes(0), new Melmevo.DataSource.LatitudeMinutes(0), new Melmevo.DataSource.LongitudeMinutes(0), new Melmevo.DataSource.LatitudeMinutes(0)).ToEeprom(0, settings.IgnoreStartLineCount),
                Finish = finish is not null ? finish.ToEeprom(settings.GateWidthMetres, settings.IgnoreFinishLineCount) : new Melmevo.DataSource.SplitPoint(Melmevo.DataSource.SplitType.Finish, string.Empty, new Melmevo.DataSource.LongitudeMinutes(0), new Melmevo.DataSource.LatitudeMinutes(0), new Melmevo.DataSource.LongitudeMinutes(0), new Melmevo.DataSource.LatitudeMinutes(0)).ToEeprom(0, settings.IgnoreFinishLineCount),
                Splits = splits.Concat(Enumerable.Repeat(new Melmevo.DataSource.SplitPoint() { Type = Melmevo.DataSource.SplitType.None }, arraySplitLength - splits.Count()))
                            .Select(f => f.ToEeprom(f.Type == Melmevo.DataSource.SplitType.None ? 0 : settings.GateWidthMetres, f.Type == Melmevo.DataSource.SplitType.None ? 0 : settings.IgnoreStartLineCount))
                            .ToArray()
            };

            // A null circuit name is stored as an empty byte array.
            return (lapTimingStruct, Encoding.UTF8.GetBytes(settings.CircuitName ?? string.Empty));
        }
    }
}
