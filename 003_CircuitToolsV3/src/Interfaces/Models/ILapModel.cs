/*
 * Describes one lap: its samples, an optional aligned copy of them, duration, distance, sector
 * indices and two forms of sector times, alignment and delta channels, video filenames, and a link
 * to the owning session. Recalculate and UpdateSampleModels are its only operations; everything
 * else is a stored value.
 */
using CircuitToolsV3.Implementations.Models;

namespace CircuitToolsV3.Interfaces.Models;
public interface ILapModel
{
    string Key { get; set; }
    List<ISampleModel> SampleModels { get; }
    List<ISampleModel>? AlignmentSampleModels { get; }
    double Duration { get; set; }
    double Distance { get; set; }
    List<string>? VideoFilenames { get; set; }
    int LapNumber { get; set; }
    int[] SectorIndices { get; set; }
    List<double>? SectorTimesSectorToSector { get; set; }
    List<double>? SectorTimesStartToSector { get; set; }
    bool IsAligned { get; set; }
    List<double> AlignmentChannel { get; set; }
    List<double>? DeltaChannel { get; set; }
    void Recalculate();
    void UpdateSampleModels();
    double MaximumVelocity { get; set; }
    int SampleRate { get; set; }
    double SampleInterval { get; set; }
    bool IsUnfinishedLap { get; set; }
    double StartElapsed { get; set; }
    double EndElapsed { get; set; }
    ISessionModel Session { get; set; }
}
