/*
 * Written for this project: counts the laps of a data file for the custom open dialog by timing
 * the crossings of the circuit's start/finish line (or its separate start and finish lines).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melmevo.DataSource;

namespace CircuitToolsV3.Implementations.Classes.FileOpenDialogPrototype
{
    /// <summary>
    /// A timed lap: its time in seconds.
    /// </summary>
    public class Lap
    {
        public Lap(double lapTime)
        {
            this.LapTime = lapTime;
        }

        public double LapTime { get; }
    }

    public static class LapBuilder
    {
        private const double SecondsPerDay = 24 * 60 * 60;

        /// <summary>
        /// The laps of the samples on the track. With a start/finish line, a lap runs from one
        /// crossing to the next; with separate start and finish lines, from a start crossing to the
        /// next finish crossing. A line is crossed when the path between two samples with a
        /// position fix passes it in the direction of travel (from its earlier point towards it)
        /// within half the gate width of its centre. An unrecognised track gives no laps.
        /// </summary>
        public static List<Lap> GetLaps(VboFile vboFile, List<VboData> data, Track track)
        {
            var startFinish = track.SplitPoints.FirstOrDefault(s => s.Type == SplitType.StartFinish);
            var start = startFinish ?? track.SplitPoints.FirstOrDefault(s => s.Type == SplitType.Start);
            var finish = startFinish ?? track.SplitPoints.FirstOrDefault(s => s.Type == SplitType.Finish);
            if (start is null || finish is null)
            {
                return [];
            }

            var startTimes = Crossings(data, start);
            var finishTimes = startFinish is null ? Crossings(data, finish) : startTimes;

            var laps = new List<Lap>();
            foreach (var startTime in startTimes)
            {
                var end = finishTimes.Where(t => t > startTime).DefaultIfEmpty(double.NaN).First();
                if (!double.IsNaN(end))
                {
                    laps.Add(new Lap(end - startTime));
                }
            }

            return laps;
        }

        /// <summary>
        /// Times (seconds from the first sample, over midnight too) at which the samples cross the
        /// line, interpolated between the two samples either side.
        /// </summary>
        private static List<double> Crossings(List<VboData> data, SplitPoint line)
        {
            var reference = Earth.LatitudeRadians(line.LatitudeMinutes);
            var centre = Earth.ToPlane(line.LatitudeMinutes, line.LongitudeMinutes, reference);
            var earlier = Earth.ToPlane(line.LatitudeMinutesMinus10, line.LongitudeMinutesMinus10, reference);
            var (directionEast, directionNorth) = (centre.East - earlier.East, centre.North - earlier.North);
            var length = Math.Sqrt((directionEast * directionEast) + (directionNorth * directionNorth));

            // Without an earlier point the direction of travel is taken as north.
            (directionEast, directionNorth) = length > 0 ? (directionEast / length, directionNorth / length) : (0, 1);
            var halfWidth = SplitPoint.DefaultGateWidth / 2;

            var crossings = new List<double>();
            var fixes = data.Where(d => d.Satellites > 0 && (d.Latitude != 0 || d.Longitude != 0)).ToList();
            if (fixes.Count == 0)
            {
                return crossings;
            }

            var firstTime = TimeOfDayHelper.GetTimeInSecondsSinceMidnight(fixes[0].Utc);
            double Elapsed(VboData d) => (TimeOfDayHelper.GetTimeInSecondsSinceMidnight(d.Utc) - firstTime + SecondsPerDay) % SecondsPerDay;

            for (var i = 1; i < fixes.Count; i++)
            {
                var then = Earth.ToPlane(fixes[i - 1].Latitude, fixes[i - 1].Longitude, reference);
                var now = Earth.ToPlane(fixes[i].Latitude, fixes[i].Longitude, reference);

                // Distance along the direction of travel: behind the line before, on or past it after.
                var along0 = ((then.East - centre.East) * directionEast) + ((then.North - centre.North) * directionNorth);
                var along1 = ((now.East - centre.East) * directionEast) + ((now.North - centre.North) * directionNorth);
                if (!(along0 < 0 && along1 >= 0))
                {
                    continue;
                }

                var fraction = -along0 / (along1 - along0);
                var crossEast = then.East + ((now.East - then.East) * fraction) - centre.East;
                var crossNorth = then.North + ((now.North - then.North) * fraction) - centre.North;
                var across = Math.Abs((crossEast * directionNorth) - (crossNorth * directionEast));
                if (across <= halfWidth)
                {
                    var timeThen = Elapsed(fixes[i - 1]);
                    var timeNow = Elapsed(fixes[i]);
                    if (timeNow < timeThen)
                    {
                        timeNow += SecondsPerDay;
                    }

                    crossings.Add(timeThen + ((timeNow - timeThen) * fraction));
                }
            }

            return crossings;
        }
    }
}
