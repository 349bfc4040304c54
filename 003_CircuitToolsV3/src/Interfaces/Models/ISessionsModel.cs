/*
 * Holds the state shared by all open sessions: the session list, candidate circuits and the
 * current circuit, and sector and split points including the pit lane. It also keeps user-defined
 * sectors and layout, and the ideal lap with its (sessionIndex, lapIndex) sources. SessionModels
 * and CurrentCircuit are read-only.
 */
using Melmevo.DataSource;
using System.Windows;

namespace CircuitToolsV3.Interfaces.Models;
public interface ISessionsModel
{
    List<ISessionModel> SessionModels { get; }
    List<ICircuitModel>? CircuitModels { get; set; }
    string CircuitName { get; set; }
    List<SplitPoint>? Sectors { get; set; }
    List<SplitPoint>? UserDefinedSectors { get; set; }
    List<Point>? UserDefinedCircuitLayoutSamples { get; set; }
    List<(int sessionIndex, int lapIndex)>? IdealLapSources { get; set; }
    ILapModel? IdealLapModel { get; set; } 
    List<double>? AviStartTimes { get; set; }
    int SampleRate { get; set; }
    double SampleInterval { get; set; }
    SplitPoint? StartFinish { get; set; }
    SplitPoint? Finish { get; set; }
    SplitPoint? PitEntrance { get; set; }
    SplitPoint? PitExit { get; set; }
    List<SplitPoint>? Splits { get; set; }
    ICircuitModel CurrentCircuit { get; }
}
