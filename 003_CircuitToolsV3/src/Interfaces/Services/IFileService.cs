/*
 * Gathers the program's disk reads and writes: data and circuit files, circuit notes, general and
 * channel settings, and recent files. It also covers split and pit-lane export, maths channels,
 * parameter and channel mappings, graph channel assignments, colours and file-open dialogue
 * settings. Many load and save methods take no arguments and return nothing, so they must work on
 * state held outside their parameters.
 */
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Interfaces.Models;
using static Melmevo.FileRoutines.MelmevoDataFile;

namespace CircuitToolsV3.Interfaces.Services;

public interface IFileService
{
    ParsedData? LoadVbo(string filename);
    void SaveCircuitNotes(string filename, IReadOnlyList<CircuitNote> notes);
    List<CircuitNote> LoadCircuitNotes(string filename);
    void LoadSettings();
    void LoadGeneralSettings();
    void SaveSettings();
    void SaveRecentFiles(string serializedXml);
    string LoadRecentFiles();
    void DeleteRecentFiles();
    ParsedData? LoadCirFile(string filename);
    void ExportSplits();
    void ImportSplits();
    void ExportPitLane(string filename, string circuitName, List<(double Lat, double Lon)> data);
    void ExportChannels(string filename, string sessionKey, int lapNumber);
    (List<MathsChannel> Channels, bool ChannelsLoaded) LoadMathsChannels(bool channelsLoaded);
    void SaveMathsChannels(List<MathsChannel> mathsChannels);
    void SaveChannelSettings();
    void LoadChannelSettings();
    void SaveParameterMappings();
    void LoadParameterMappings();
    void SaveChannelMappings();
    void LoadChannelMappings();
    /// <summary>
    /// Internal members of this public interface can be called or implemented only within the
    /// defining assembly.
    /// </summary>
    internal List<GraphChannelDto> LoadGraphChannelAssignments();
    internal void SaveGraphChannelAssignments(List<GraphChannelDto> channelAssignments);
    List<int> LoadColourSettings();
    void SaveColourSettings(List<int> win32Colours);
    IVboOpenDialogueSettings LoadFileOpenDialogueSettings();
    void SaveFileOpenDialogueSettings(IVboOpenDialogueSettings settings);
}
