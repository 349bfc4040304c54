/*
 * Declares the set of loaded sessions together with circuit-level data shared across them:
 * circuits, circuit name, sectors, user-defined sectors and layout points, the ideal lap, sample
 * timing, and split points.
 */
using System.Collections.Generic;
using System.Windows;
using CircuitToolsV3.Implementations.Classes;
using Melmevo.DataSource;

namespace CircuitToolsV3.Interfaces.Models;

public interface ISessionsModel
{
    /// <summary>
    /// SessionModels and CurrentCircuit are get-only, so the session list can be changed in place
    /// but not replaced.
    /// </summary>
    List<ISessionModel> SessionModels { get; }

    List<ICircuitModel> CircuitModels { get; set; }

    string CircuitName { get; set; }

    List<SplitPoint> Sectors { get; set; }

    List<SplitPoint> UserDefinedSectors { get; set; }

    List<Point> UserDefinedCircuitLayoutSamples { get; set; }

    List<(int, int)> IdealLapSources { get; set; }

    ILapModel IdealLapModel { get; set; }

    List<double> AviStartTimes { get; set; }

    int SampleRate { get; set; }

    double SampleInterval { get; set; }

    SplitPoint StartFinish { get; set; }
    SplitPoint Finish { get; set; }

    SplitPoint PitEntrance { get; set; }

    SplitPoint PitExit { get; set; }

    List<SplitPoint> Splits { get; set; }

    ICircuitModel CurrentCircuit { get; }
}
