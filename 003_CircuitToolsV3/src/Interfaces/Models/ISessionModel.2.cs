/*
 * Declares one recorded session: its key and display name, its laps, the ideal and whole-session
 * lap models, sample timing, video file information and split points. It also holds four channel
 * collections, keyed by standard channel, calculated, CAN and maths names.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Interfaces.Classes;
using Melmevo.DataSource;

namespace CircuitToolsV3.Interfaces.Models;

public interface ISessionModel
{
    string Key { get; set; }
    string DisplayName { get; set; }
    List<ILapModel> LapModels { get; set; }
    LapData CustomLapData { get; set; }
    ILapModel IdealLapModel { get; set; }
    int SampleRate { get; set; }
    double SampleInterval { get; set; }
    List<double> AviStartTimes { get; set; }
    /// <summary>
    /// Tuple element names are not part of the tuple type, so a List&lt;(int, int)&gt;, such as the
    /// one in ISessionsModel, converts to this type directly.
    /// </summary>
    List<(int lapKey, int lapNumber)> IdealLapSources { get; set; }

    List<IVideoFileInfo> VideoFileInfo { get; set; }
    ILapModel WholeSessionModel { get; set; }
    SplitPoint FileStartFinish { get; set; }
    SplitPoint FileFinish { get; set; }
    Dictionary<VBoxChannel, MelmevoChannel> StandardChannels { get; set; }
    ConcurrentDictionary<string, MelmevoChannel> CalculatedChannels { get; set; }
    Dictionary<string, MelmevoChannel> CanChannels { get; set; }
    Dictionary<string, MelmevoChannel> MathsChannels { get; set; }
}
