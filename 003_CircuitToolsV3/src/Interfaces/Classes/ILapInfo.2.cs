/*
 * Describes one lap's span as a sync time and an AVI file index at its start and at its end.
 */
namespace CircuitToolsV3.Interfaces.Classes;

public interface ILapInfo
{
    /// <summary>
    /// Both key times start as NaN. Because NaN never equals itself, test them with double.IsNaN
    /// rather than ==.
    /// </summary>
    public void SetInitialValues(string name, double startSyncTime, int startAviIndex, double endSyncTime, int endAviIndex)
    {
        Name = name;
        StartSyncTime = startSyncTime;
        StartAviIndex = startAviIndex;
        EndSyncTime = endSyncTime;
        EndAviIndex = endAviIndex;
        StartKeyTime = EndKeyTime = double.NaN;
    }

    string Name { get; set; }
    double StartSyncTime { get; set; }
    int StartAviIndex { get; set; }
    double StartKeyTime { get; set; }
    double EndSyncTime { get; set; }
    int EndAviIndex { get; set; }
    double EndKeyTime { get; set; }
}
