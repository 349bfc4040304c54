using System.Collections.Generic;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Models;
using CircuitToolsV3.Interfaces.Models;
using Melmevo.FileRoutines.MelmevoDataFile;
using Melmevo.MapsLibrary;

namespace CircuitToolsV3.Interfaces.Services;

public interface IFileService
{
    ParsedData LoadVbo(string filename);
    void LoadSettings();

    void LoadGeneralSettings();

    void SaveSettings();

    void SaveRecentFiles(string serializedXml);
    string LoadRecentFiles();

    /// <summary>
    /// Loads CIR files
    /// </summary>
    /// <param name="filename">The name of the file to open</param>
    /// <returns>The contents of the file</returns>
    ParsedData LoadCirFile(string filename);

    /// <summary>
    /// Saves splits to Circuit Compiler format
    /// </summary>
    void ExportSplits();

    /// <summary>
    /// Loads splits to Circuit Compiler format
    /// </summary>
    void ImportSplits();

    /// <summary>
    /// Export pit lane entry and exit warning markers to a KML file.
    /// </summary>
    /// <param name="filename">Output filename</param>
    /// <param name="circuitName">Circuit name to use for placemark names</param>
    /// <param name="data">List of (latitude, longitude) pairs: entry first then exit</param>
    void ExportPitLane(string filename, string circuitName, List<(double latitude, double longitude)> data);

    /// <summary>
    /// Loads all of the maths channels from the settings file
    /// </summary>
    /// <param name="channelsLoaded">True if all channels are loaded, this gets passed from the caller so we can tell if this is called in a loop</param>
    /// <returns>a list of Maths Channels and a boolean to show if all channels are already loaded from a previous run</returns>
    (List<MathsChannel>, bool) LoadMathsChannels(bool channelsLoaded);

    /// <summary>
    /// Save all of the maths channels to a file
    /// </summary>
    /// <param name="mathsChannels">A list of maths channels to save to a file</param>
    void SaveMathsChannels(List<MathsChannel> mathsChannels);

    /// <summary>
    /// Saves Lap Line Column visibility settings
    /// </summary>
    void SaveChannelSettings();

    /// <summary>
    /// Loads the settings from the XML file and initializes the DynamicVisibilityViewModel.
    /// </summary>
    void LoadChannelSettings();

    /// <summary>
    /// Saves the current parameter mappings to an XML file.
    /// </summary>
    void SaveParameterMappings();

    /// <summary>
    /// Loads parameter mappings from the XML file and initializes the ObservableCollection.
    /// </summary>
    void LoadParameterMappings();

    /// <summary>
    /// Saves the current channel mappings to an XML file.
    /// </summary>
    void SaveChannelMappings();

    /// <summary>
    /// Loads channel mappings from the XML file and initializes the PreserveOrderObservableCollection.
    /// </summary>
    void LoadChannelMappings();
    /// <summary>
    /// Loads saved graph channel assignments from file
    /// </summary>
    internal List<GraphChannelDto> LoadGraphChannelAssignments();

    /// <summary>
    /// Saves current graph channel assignments to file
    /// </summary>
    internal void SaveGraphChannelAssignments(List<GraphChannelDto> channelAssignments);

    /// <summary>
    /// Loads saved channel colours settings. List of colours are in Excel format useful for xlswriter
    /// </summary>
    /// <returns>List of channel colours as integers in Excel format</returns>
    List<int> LoadColourSettings();

    /// <summary>
    /// Saves channel colours to settings. List of colours must be in Excel format useful for xlswriter
    /// </summary>
    /// <param name="win32Colours">List of channel colours as integers in Excel format</param>
    void SaveColourSettings(List<int> win32Colours);

    /// <summary>
    /// Loads Settings for the CustomVboOpenDialogue
    /// </summary>
    IVboOpenDialogueSettings LoadFileOpenDialogueSettings();

    /// <summary>
    /// Saves settings for the CustomVboOpenDialogue 
    /// </summary>
    /// <param name="settings">The settings to save</param>
    void SaveFileOpenDialogueSettings(IVboOpenDialogueSettings settings);
}
