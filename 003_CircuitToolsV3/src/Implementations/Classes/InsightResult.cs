/*
 * Written for this project: what InsightsService.Analyse finds in one lap, which GenerateInsights
 * and the track report read: the lap's raw acceleration channels, the session's log rate, the lap
 * braking peak and the braking and cornering events detected.
 */
using System.Collections.Generic;

namespace CircuitToolsV3.Implementations.Classes
{
    public class InsightResult
    {
        /// <summary>Longitudinal acceleration of each sample, unsmoothed (g).</summary>
        public List<double> LongAccRaw { get; set; } = [];

        /// <summary>Lateral acceleration of each sample, unsmoothed (g).</summary>
        public List<double> LatAccRaw { get; set; } = [];

        /// <summary>Combined acceleration of each sample, unsmoothed (g).</summary>
        public List<double> ComboGraw { get; set; } = [];

        /// <summary>Samples per second of the session.</summary>
        public int LogRate { get; set; }

        /// <summary>The lap's braking peak: the mean longitudinal acceleration around its deepest smoothed sample (negative g).</summary>
        public double MaxInLapLongAcc { get; set; }

        /// <summary>The events detected along the lap, in lap order.</summary>
        public List<BrakingEvent> BrakingEvents { get; set; } = [];
    }
}
