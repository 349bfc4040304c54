/*
 * Describes one loaded session: metadata text, its laps, an ideal lap, a whole-session lap model,
 * custom lap data, start/finish and finish split points, video timing and file info, and circuit
 * notes. The channel dictionaries share their keys' types with those in ISampleModel, but map each
 * key to an optional MelmevoChannel rather than a value. Again, only CalculatedChannels is
 * concurrent.
 */
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Interfaces.Classes;
using Melmevo.DataSource;
using System.Collections.Concurrent;

namespace CircuitToolsV3.Interfaces.Models;
public interface ISessionModel
{
    string Key { get; set; }
    string DisplayName { get; set; }
    string? Driver { get; set; }
    string? Vehicle { get; set; }
    string? Weather { get; set; }
    string? Notes { get; set; }
    List<ILapModel> LapModels { get; set; }
    LapData CustomLapData { get; set; }
    ILapModel IdealLapModel { get; set; }
    int SampleRate { get; set; }
    double SampleInterval { get; set; }        
    List<double>? AviStartTimes { get; set; }
    List<(int,int)>? IdealLapSources { get; set; }
    List<IVideoFileInfo>? VideoFileInfo { get; set; }
    ILapModel WholeSessionModel { get; set; }
    SplitPoint FileStartFinish { get; set; }
    SplitPoint FileFinish { get; set; }
    Dictionary<VBoxChannel, MelmevoChannel?> StandardChannels { get; set; }
    ConcurrentDictionary<string, MelmevoChannel?> CalculatedChannels { get; set; }
    Dictionary<string, MelmevoChannel?> CanChannels { get; set; }
    Dictionary<string, MelmevoChannel?> MathsChannels { get; set; }
    List<CircuitNote> CircuitNotes { get; set; }
}
