// A replacement written for this project: the outside lap-timing library cannot be had.
namespace Melmevo.LapTiming
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using Melmevo.DataSource;

    /// <summary>
    /// Virtual gates: each split point of <see cref="Global.Instance"/> is a line across the track;
    /// the path between two samples that cuts the line in the direction of travel crosses the gate.
    /// </summary>
    public static class LapTiming
    {
        /// <summary>Time of the last counted crossing of each gate, for ignoring a gate crossed again too soon.</summary>
        private static readonly ConcurrentDictionary<SplitPoint, double> LastCrossing = new ConcurrentDictionary<SplitPoint, double>();

        /// <summary>
        /// Places every gate of <see cref="Global.Splits"/> for <see cref="Global.GateWidthMetres"/>
        /// (a split keeps its own width when the global one is not set) and forgets earlier crossings.
        /// </summary>
        public static void CalculateVirtualGateInformation()
        {
            LastCrossing.Clear();
            var width = (double)Global.Instance.GateWidthMetres;
            foreach (var split in Global.Instance.Splits.ToList())
            {
                split.CalculateGate(width > 0 ? width : split.GateWidth);
            }
        }

        /// <summary>
        /// The gates crossed between the previous sample and this one, in the order they were
        /// crossed, each with <paramref name="valuesToInterpolate"/> interpolated to the crossing. No
        /// gate is crossed below <paramref name="minimumSpeed"/> (so standing on a line counts
        /// nothing), and a gate crossed again within <paramref name="minimumTimeBetweenCrossings"/>
        /// of its last crossing (by <paramref name="time"/>) is not counted again.
        /// </summary>
        public static SplitResult[] VirtualGate(SpeedKilometresPerHour minimumSpeed, TimeSeconds minimumTimeBetweenCrossings, TimeSeconds time, SpeedKilometresPerHour speed, DataNowAndThen latitude, DataNowAndThen longitude, params DataNowAndThen[] valuesToInterpolate)
        {
            if ((double)speed < (double)minimumSpeed)
            {
                return Array.Empty<SplitResult>();
            }

            var results = new List<SplitResult>();
            foreach (var split in Global.Instance.Splits.ToList())
            {
                if (split.Type == SplitType.None || !Crosses(split, latitude, longitude, out var fraction))
                {
                    continue;
                }

                if (LastCrossing.TryGetValue(split, out var last) && time - last >= 0 && time - last < minimumTimeBetweenCrossings)
                {
                    continue;
                }

                LastCrossing[split] = time;
                results.Add(new SplitResult(split, fraction, valuesToInterpolate.Select(v => v.At(fraction)).ToArray()));
            }

            return results.OrderBy(r => r.Fraction).ToArray();
        }

        /// <summary>
        /// As above, with the height as well; the interpolated values are the elapsed time, the
        /// distance and the height, in that order.
        /// </summary>
        public static SplitResult[] VirtualGate(SpeedKilometresPerHour minimumSpeed, TimeSeconds minimumTimeBetweenCrossings, TimeSeconds time, SpeedKilometresPerHour speed, DataNowAndThen latitude, DataNowAndThen longitude, DataNowAndThen height, DataNowAndThen elapsedTime, DataNowAndThen distance) =>
            VirtualGate(minimumSpeed, minimumTimeBetweenCrossings, time, speed, latitude, longitude, new[] { elapsedTime, distance, height });

        /// <summary>
        /// Whether the straight path from then to now cuts the gate line while moving through it in
        /// the gate's direction; <paramref name="fraction"/> is how far along the path (0 = then,
        /// 1 = now) the cut lies. A path that only touches the line at its start does not count,
        /// one that ends on it does, so a crossing is never counted on two steps.
        /// </summary>
        private static bool Crosses(SplitPoint split, DataNowAndThen latitude, DataNowAndThen longitude, out double fraction)
        {
            fraction = 0.0;
            var reference = split.ReferenceLatitude;
            var then = Earth.ToPlane(latitude.Then, longitude.Then, reference);
            var now = Earth.ToPlane(latitude.Now, longitude.Now, reference);
            var moveEast = now.East - then.East;
            var moveNorth = now.North - then.North;
            if ((moveEast * split.Direction.East) + (moveNorth * split.Direction.North) <= 0.0)
            {
                return false;
            }

            var gateEast = split.GateEndPoint.East - split.GateStartPoint.East;
            var gateNorth = split.GateEndPoint.North - split.GateStartPoint.North;
            var denominator = (moveEast * gateNorth) - (moveNorth * gateEast);
            if (Math.Abs(denominator) < 1e-12)
            {
                return false;
            }

            var toGateEast = split.GateStartPoint.East - then.East;
            var toGateNorth = split.GateStartPoint.North - then.North;
            var alongPath = ((toGateEast * gateNorth) - (toGateNorth * gateEast)) / denominator;
            var alongGate = ((toGateEast * moveNorth) - (toGateNorth * moveEast)) / denominator;
            if (alongPath <= 0.0 || alongPath > 1.0 || alongGate < 0.0 || alongGate > 1.0)
            {
                return false;
            }

            fraction = alongPath;
            return true;
        }
    }
}
