/*
 * Mutable ILapInfo holding a sync time, Avi index and key time for the lap's start and end; Name
 * defaults to empty.
 */
using CircuitToolsV3.Interfaces.Classes;

namespace CircuitToolsV3.Implementations.Classes;

public class LapInfo : ILapInfo
{
    public string Name { get; set; } = string.Empty;

    public double StartSyncTime { get; set; }

    public int StartAviIndex { get; set; }

    public double StartKeyTime { get; set; }

    public double EndSyncTime { get; set; }

    public int EndAviIndex { get; set; }

    public double EndKeyTime { get; set; }
}
