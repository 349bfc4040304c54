/*
 * A mutable data holder implementing ILapInfo with no validation, so callers must keep the start
 * and end values consistent with each other.
 */
using CircuitToolsV3.Interfaces.Classes;

namespace CircuitToolsV3.Implementations.Classes
{
    public class LapInfo : ILapInfo
    {
        public double StartSyncTime { get; set; }
        public int StartAviIndex { get; set; }
        public double StartKeyTime { get; set; }
        public double EndSyncTime { get; set; }
        public int EndAviIndex { get; set; }
        public double EndKeyTime { get; set; }
        /// <summary>
        /// Initialized so that Name is not null right after construction.
        /// </summary>
        public string Name { get; set; } = string.Empty;

        public LapInfo() { }
    }
}
