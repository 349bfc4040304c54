/*
 * Describes one lap's video span: a name plus a sync time, AVI file index and key time at both its
 * start and its end.
 */
using Melmevo.Core;
using Melmevo.DataSource;
using Melmevo.DataTypes;
using Melmevo.Maths;

namespace CircuitToolsV3.Interfaces.Classes;

public interface ILapInfo
{
    string Name { get; set; }
    double StartSyncTime { get; set; }
    int StartAviIndex { get; set; }
    double StartKeyTime { get; set; }
    double EndSyncTime { get; set; }
    int EndAviIndex { get; set; }
    double EndKeyTime { get; set; }

    public void SetInitialValues(string name, double startSyncTime, int startAviIndex, double endSyncTime, int endAviIndex)
    {
        Name = name;
        StartSyncTime = startSyncTime;
        StartAviIndex = startAviIndex;
        EndSyncTime = endSyncTime;
        EndAviIndex = endAviIndex;
        // The key times are not taken as arguments. Both are set to NaN, so any values left from
        // earlier use are cleared and must be set separately.
        StartKeyTime = EndKeyTime = double.NaN;
    }
}
