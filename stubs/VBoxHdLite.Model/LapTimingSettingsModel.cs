// Replacement written for this project: the outside library cannot be had.
using GalaSoft.MvvmLight.Ioc;
using Melmevo.DataSource;

namespace VBoxHdLite.Model.LapTiming
{
    /// <summary>The device's lap-timing gates: start/finish, finish and splits, one gate width for all.</summary>
    public class LapTimingSettingsModel
    {
        [PreferredConstructor]
        public LapTimingSettingsModel() : this(new List<SplitPoint>(), 25, 0, 0, false, string.Empty)
        {
        }

        public LapTimingSettingsModel(List<SplitPoint> splits, double gateWidthMetres, int ignoreStartLineCount, int ignoreFinishLineCount,
            bool isStartFinishStartOnly, string circuitName)
        {
            Splits = splits;
            GateWidthMetres = gateWidthMetres;
            IgnoreStartLineCount = ignoreStartLineCount;
            IgnoreFinishLineCount = ignoreFinishLineCount;
            IsStartFinishStartOnly = isStartFinishStartOnly;
            CircuitName = circuitName;
        }

        public List<SplitPoint> Splits { get; }
        public double GateWidthMetres { get; set; }
        /// <summary>Passes of the start line not counted before timing starts.</summary>
        public int IgnoreStartLineCount { get; set; }
        public int IgnoreFinishLineCount { get; set; }
        /// <summary>The start/finish gate only starts timing (a separate finish gate ends it).</summary>
        public bool IsStartFinishStartOnly { get; set; }
        public string CircuitName { get; set; }
    }
}
