/*
 * Reads and writes the application's persisted settings as JSON files, plus one XML text file, all
 * under a single base folder, and wraps the loading of VBO and CIR data files, split points and
 * pit lane export. The constructor fixes every file path once by combining the base folder with a
 * per-file name that callers may override. Most load methods follow one pattern: when the file is
 * missing or does not parse as JSON, they return a default or leave the target untouched;
 * otherwise they deserialize and assign the result into the injected models or into services
 * resolved through IServiceHelper. Save methods create the folder first and overwrite the whole
 * file. LoadSettings reads general settings only while the model's SettingsLoaded flag is false,
 * then reads channel and session settings on every call.
 */
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Models;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Melmevo.DataSource;
using Melmevo.FileRoutines;
using ChannelMappingDataFormat = (CircuitToolsV3.Implementations.Enums.NamedChannels NamedChannel, string Name, double Value, Melmevo.DataSource.VBoxChannel StandardChannel, string Units);

namespace CircuitToolsV3.Implementations.Services;

/// <summary>
/// Loads write into the two injected models and saves read from them; each settings file has one
/// full path, fixed in the constructor.
/// </summary>
public class FileService : ServiceBase, IFileService
{
    /// <summary>
    /// Holds the general settings and the session list; its SettingsLoaded flag decides whether
    /// LoadSettings reads GeneralSettings.json again.
    /// </summary>
    private readonly IGeneralSettingsModel iGeneralSettingsModel;
    private readonly IChannelSettingsModel iChannelSettingsModel;

    /// <summary>
    /// Every path below is combined with this folder, and LoadGeneralSettings and the recent-files
    /// methods create it directly.
    /// </summary>
    private readonly string BaseSettingsPath;
    private readonly string GeneralSettingsPath;
    private readonly string SessionSettingsPath;
    private readonly string MathsChannelPath;
    private readonly string ChannelSettingsPath;
    private readonly string ColourSettingsPath;
    private readonly string ChannelMappingsPath;
    private readonly string GraphChannelsPath;
    private readonly string ParameterMappingsPath;
    private readonly string vboOpenDialogueSettingPath;
    private readonly string RecentFilesPath;

    /// <summary>
    /// Chooses the base folder from the injected model's test mode and uses the default file name
    /// for every settings file.
    /// </summary>
    public FileService(
        IGeneralSettingsModel iGeneralSettingsModel,
        IChannelSettingsModel iChannelSettingsModel)
        : this(iGeneralSettingsModel, iChannelSettingsModel, GetBaseSettingsPath(iGeneralSettingsModel))
    {
    }

    /// <summary>
    /// Each optional name replaces only the default file name and is still combined with
    /// baseSettingsPath; because Path.Combine returns the second part unchanged when it is rooted,
    /// an absolute path passed here is used as-is.
    /// </summary>
    public FileService(
        IGeneralSettingsModel iGeneralSettingsModel,
        IChannelSettingsModel iChannelSettingsModel,
        string baseSettingsPath,
        string? generalSettingsPath = null,
        string? sessionSettingsPath = null,
        string? mathsChannelPath = null,
        string? channelSettingsPath = null,
        string? colourSettingsPath = null,
        string? channelMappingsPath = null,
        string? graphChannelsPath = null,
        string? parameterMappingsPath = null,
        string? parameterVboOpenDialogueSettingPath = null,
        string? recentFilesPath = null)
    {
        this.iGeneralSettingsModel = iGeneralSettingsModel;
        this.iChannelSettingsModel = iChannelSettingsModel;

        BaseSettingsPath = baseSettingsPath;

        GeneralSettingsPath = Path.Combine(BaseSettingsPath, generalSettingsPath ?? "GeneralSettings.json");
        SessionSettingsPath = Path.Combine(BaseSettingsPath, sessionSettingsPath ?? "SessionSettings.json");
        MathsChannelPath = Path.Combine(BaseSettingsPath, mathsChannelPath ?? "MathsChannels.json");
        ChannelSettingsPath = Path.Combine(BaseSettingsPath, channelSettingsPath ?? "ChannelSettings.json");
        ColourSettingsPath = Path.Combine(BaseSettingsPath, colourSettingsPath ?? "ColourSettings.json");
        ChannelMappingsPath = Path.Combine(BaseSettingsPath, channelMappingsPath ?? "ChannelMappings.json");
        GraphChannelsPath = Path.Combine(BaseSettingsPath, graphChannelsPath ?? "GraphChannels.json");
        ParameterMappingsPath = Path.Combine(BaseSettingsPath, parameterMappingsPath ?? "ParameterMappings.json");
        vboOpenDialogueSettingPath = Path.Combine(BaseSettingsPath, parameterVboOpenDialogueSettingPath ?? "VboOpenDialogueSettings.json");
        // Recent files are stored as XML text and are never checked with IsJson.
        RecentFilesPath = Path.Combine(BaseSettingsPath, recentFilesPath ?? "RecentFiles.xml");
    }

    /// <summary>
    /// Falls back to the service locator only when no model is passed. In test mode the folder sits
    /// under the RLTestData environment variable; if that variable is unset, the result is the
    /// relative path CircuitTools\ApplicationSettings.
    /// </summary>
    private static string GetBaseSettingsPath(IGeneralSettingsModel? iGeneralSettingsModel = null)
    {
        iGeneralSettingsModel ??= IServiceHelper.GetService<IGeneralSettingsModel>();

        return iGeneralSettingsModel.IsInTestMode
            ? Path.Combine(Environment.GetEnvironmentVariable("RLTestData") ?? string.Empty, "CircuitTools", "ApplicationSettings")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Melmevo", "CircuitToolsV3");
    }

    /// <summary>
    /// Requests the current split points through a message, and writes the file only if
    /// HasReceivedResponse is set once Send returns; otherwise nothing is saved.
    /// </summary>
    public void ExportSplits()
    {
        Messages.SplitPointsRequestMessage splitsRequest = Messages.SplitPointsRequestMessage.Create();
        IServiceHelper.Send(splitsRequest);

        if (splitsRequest.HasReceivedResponse)
        {
            Melmevo.FileRoutines.Win.SplitFile.Save(splitsRequest.Response);
        }
    }

    public void ImportSplits()
    {
        // Loading is callback-based, so the result arrives in OnSplitsLoadComplete rather than as
        // a return value.
        Melmevo.FileRoutines.Win.SplitFile.Load(OnSplitsLoadComplete);
    }

    /// <summary>
    /// A null SplitPoints means nothing was loaded, so no message is sent. While the map is editing
    /// sectors, the whole event args travel inside a split-edit command; otherwise only the split
    /// point list is broadcast.
    /// </summary>
    private void OnSplitsLoadComplete(SplitFile.LoadCompleteEventArgs eventArgs)
    {
        if (eventArgs.SplitPoints == null)
        {
            return;
        }

        IMapViewModel iMapViewModel = IServiceHelper.GetService<IMapViewModel>();

        if (iMapViewModel.IsEditingSectors)
        {
            IServiceHelper.Send(Messages.SplitEditCommandMessage.Create(Messages.SplitEditCommandMessage.SplitEditCommandType.MapPinEditing, null, eventArgs));
        }
        else
        {
            IServiceHelper.Send(Messages.SplitPointListMessage.Create(eventArgs.SplitPoints));
        }
    }

    public void ExportPitLane(string filename, string circuitName, List<(double, double)> data)
    {
        // Spaces become underscores, the name is cut to at most 16 characters, and trailing
        // underscores are dropped. For example, "Silverstone International Circuit" becomes
        // "Silverstone_Inte", and "Oulton Park " becomes "Oulton_Park".
        circuitName = circuitName.Length > 16 ? circuitName.Replace(' ', '_')[..16].TrimEnd('_') : circuitName.Replace(' ', '_').TrimEnd('_');
        // data must hold at least four points, and only the first four are written. Each point is
        // written as two numbers with eight decimals in invariant culture, so the separator is
        // always a dot, all on one line that starts with PIT.
        string pitFileData = FormattableString.Invariant($"PIT {circuitName} {data[0].Item1:F8} {data[0].Item2:F8} {data[1].Item1:F8} {data[1].Item2:F8} {data[2].Item1:F8} {data[2].Item2:F8} {data[3].Item1:F8} {data[3].Item2:F8}{Environment.NewLine}");
        // Written in code page 1252 rather than the default UTF-8.
        File.WriteAllText(filename, pitFileData, Encoding.GetEncoding(1252));
    }

    /// <summary>
    /// Turns the callback-based MelmevoDataFile.Load into a blocking call. The load starts on a
    /// task, its completion callback stores the result and signals the event, and the calling
    /// thread waits on that event before returning.
    /// </summary>
    public MelmevoDataFile.ParsedData LoadVbo(string filename)
    {
        MelmevoDataFile.ParsedData parsedData = new();
        using ManualResetEvent waiter = new(false);

        _ = Task.Factory.StartNew(() =>
        {
            // ORs every RequiredChannel value except VelocityAmplitude onto an empty mask, so all
            // other channels are requested.
            MelmevoDataFile.RequiredChannel requiredChannels = Enum.GetValues<MelmevoDataFile.RequiredChannel>()
                .Where(i => i != MelmevoDataFile.RequiredChannel.VelocityAmplitude)
                .Aggregate((MelmevoDataFile.RequiredChannel)0, (current, requiredChannel) => current | requiredChannel);

            // Requests every calculated channel in the same way.
            MelmevoDataFile.RequiredCalculatedChannel requiredCalculatedChannels = Enum.GetValues<MelmevoDataFile.RequiredCalculatedChannel>()
                .Aggregate((MelmevoDataFile.RequiredCalculatedChannel)0, (current, requiredCalculatedChannel) => current | requiredCalculatedChannel);

            MelmevoDataFile.Load(requiredChannels, requiredCalculatedChannels, filename, eventArgs =>
            {
                // Assigned before Set, so the waiting thread sees the loaded data once WaitOne
                // returns.
                parsedData = eventArgs.ParsedData;

                // Signal to the waiter we are done, the reason for this being multiple lambdas is so that we can simulate passing a normal callback
                waiter.Set();
            });
        });

        waiter.WaitOne();

        return parsedData;
    }

    /// <summary>
    /// General settings are read only once per SettingsLoaded flag. Channel settings are reassigned
    /// on every call, and session entries are merged into the list rather than replacing it.
    /// </summary>
    public void LoadSettings()
    {
        if (!iGeneralSettingsModel.SettingsLoaded)
        {
            LoadGeneralSettings();
            iGeneralSettingsModel.SettingsLoaded = true;
        }

        LoadChannelSettings();

        LoadSessionSettings(SessionSettingsPath);
    }

    public IVboOpenDialogueSettings LoadFileOpenDialogueSettings()
    {
        // Returns a new default object when the file is missing, empty, not valid JSON, or
        // deserializes to null.
        return File.Exists(vboOpenDialogueSettingPath)
            ? File.ReadAllText(vboOpenDialogueSettingPath) is { Length: > 0 } json &&
              IsJson(json) ?
                  JsonConvert.DeserializeObject<VboOpenDialogueSettings>(json) ?? new VboOpenDialogueSettings() :
                  new VboOpenDialogueSettings()
            : new VboOpenDialogueSettings();
    }

    public void SaveFileOpenDialogueSettings(IVboOpenDialogueSettings settings)
    {
        // Creates the folder first, so File.CreateText inside CreateJsonTextWriterFile has a
        // directory to write into.
        _ = Directory.CreateDirectory(Path.GetDirectoryName(vboOpenDialogueSettingPath) ?? string.Empty);
        CreateJsonTextWriterFile(vboOpenDialogueSettingPath, settings);
    }

    /// <summary>
    /// Load general settings from the user's AppData folder, and assign them to the settings model ready to be used elsewhere
    /// </summary>
    public void LoadGeneralSettings()
    {
        _ = Directory.CreateDirectory(BaseSettingsPath);
        // A missing file counts as loaded, and the model keeps its current values.
        if (!File.Exists(GeneralSettingsPath))
        {
            iGeneralSettingsModel.SettingsLoaded = true;
            return;
        }

        // Use ATTRIBUTE names rather than CLASS names, so we can rename classes and not worry about old JSON failing to be interpreted
        string json = File.ReadAllText(GeneralSettingsPath);
        // Invalid JSON returns without setting SettingsLoaded, unlike the missing-file case, so
        // the next LoadSettings call tries the file again.
        if (!IsJson(json))
        {
            return;
        }

        JObject jsonData = JObject.Parse(json);

        // Loop through properties and if there's an attribute, grab the data if available
        // Parse the data as the property type and set the property
        List<PropertyInfo> properties = iGeneralSettingsModel.GetType().GetProperties().Where(p => p.GetCustomAttributes(typeof(JsonPropertyAttribute), false).Any()).ToList();
        // Only public properties carrying a JsonPropertyAttribute are considered. They are looked
        // up in the JSON by the property's own name, not by any name given in the attribute.
        foreach (PropertyInfo info in properties)
        {
            // Read-only properties and properties absent from the file are skipped and keep their
            // current values.
            MethodInfo? setMethod = info.GetSetMethod();
            if (setMethod == null)
            {
                continue;
            }

            // The setter's single parameter type is the target type for the conversion.
            Type propertyType = setMethod.GetParameters()[0].ParameterType;
            JToken? jsonValue = jsonData[info.Name];
            if (jsonValue == null)
            {
                continue;
            }

            object value;
            try
            {
                // If the token cannot be converted to the property type, ChangeType throws and
                // that property alone keeps its value; the loop goes on to the next property.
                value = Convert.ChangeType(jsonValue, propertyType);
            }
            catch (Exception)
            {
                continue;
            }

            _ = setMethod.Invoke(iGeneralSettingsModel, [ value ]);
        }

        // An older version of CircuitTools V3 Standalone had a section generation mode that was saved to the user settings and isn't a valid value now
        // If the value is read from the file as UserDefined, it should be set to Max Speed instead
        if (iGeneralSettingsModel.SectorGenerationMode == SectorGenerationMode.UserDefined)
        {
            iGeneralSettingsModel.SectorGenerationMode = SectorGenerationMode.MaxSpeed;
        }

        iGeneralSettingsModel.SettingsLoaded = true;
        return;
    }

    /// <summary>
    /// Merges file entries into the existing SessionSettings list. An entry is added only if no
    /// entry with the same Path, compared case-insensitively, is already there, so entries in
    /// memory win, and a repeated path in the file keeps its first occurrence.
    /// </summary>
    private void LoadSessionSettings(string sessionSettingsPath)
    {
        if (!File.Exists(sessionSettingsPath))
        {
            return;
        }

        string sessionSettingsJson = File.ReadAllText(sessionSettingsPath);
        if (!IsJson(sessionSettingsJson))
        {
            return;
        }

        List<SessionSettingsModel>? sessionSettings = JsonConvert.DeserializeObject<List<SessionSettingsModel>>(sessionSettingsJson);
        if (sessionSettings == null)
        {
            return;
        }

        foreach (SessionSettingsModel sessionSettingsModel in sessionSettings)
        {
            if (!iGeneralSettingsModel.SessionSettings.Exists(s => string.Equals(s.Path, sessionSettingsModel.Path, StringComparison.InvariantCultureIgnoreCase)))
            {
                iGeneralSettingsModel.SessionSettings.Add(sessionSettingsModel);
            }
        }
    }

    /// <summary>
    /// Load channel settings from the user's AppData folder, and assign them to the channel settings model ready to be used elsewhere
    /// </summary>
    public void LoadChannelSettings()
    {
        // A missing file leaves SelectedChannels as it is.
        if (!File.Exists(ChannelSettingsPath))
        {
            return;
        }

        // Use ATTRIBUTE names rather than CLASS names, so we can rename classes and not worry about old JSON failing to be interpreted
        string json = File.ReadAllText(ChannelSettingsPath);
        if (json.Length == 0 || !IsJson(json))
        {
            return;
        }

        try
        {
            // The text is parsed once here only to choose the format; the chosen loader then
            // deserializes it again.
            JToken jsonData = JToken.Parse(json);

            // New format
            if (jsonData.Type == JTokenType.Object && jsonData["SettingsFormatVersion"] != null)
            {
                // An object that has a SettingsFormatVersion key is read as a
                // ChannelSettingsModel.
                LoadNewFormatChannelSettings(json);
            }
            // Old format
            else
            {
                // Anything else, such as a plain array of strings, goes to the old-format reader.
                LoadOldFormatChannelSettings(json);
            }
        }
        catch (JsonReaderException)
        {
            // Do nothing
            return;
        }
    }

    /// <summary>
    /// Load channel settings from the new format
    /// </summary>
    private void LoadNewFormatChannelSettings(string json)
    {
        ChannelSettingsModel? channels = JsonConvert.DeserializeObject<ChannelSettingsModel>(json);
        if (channels == null)
        {
            return;
        }

        // Only SelectedChannels is taken from the file; other values in it are ignored.
        iChannelSettingsModel.SelectedChannels = channels.SelectedChannels;
    }

    /// <summary>
    /// Load channel settings from the old format, before we used to store instances of the channel class
    /// </summary>
    private void LoadOldFormatChannelSettings(string json)
    {
        List<string>? channels = JsonConvert.DeserializeObject<List<string>>(json) ?? [];
        List<ChannelSettingsChannelModel> newChannels = [];

        // Read the old file format and populate the channel settings model
        for (int i = 0; i < channels.Count; i++)
        {
            // Convert old file format: "GroupName|ChannelName" to new format
            string[] data = channels[i].Split('|');
            // Everything after the first bar is joined back together as the channel name, so names
            // that contain '|' survive, and the list position becomes GraphIndex. For example,
            // "GPS|Speed|Raw" at index 2 gives group GPS, channel Speed|Raw and GraphIndex 2. A
            // string with no bar becomes the group, with an empty channel name.
            string value = string.Join('|', data[1..data.Length]);
            newChannels.Add(new ChannelSettingsChannelModel
            {
                ChannelName = value,
                GraphIndex = i,
                GroupName = data[0]
            });
        }

        // Replaces the whole selection, and the new format is not written back until
        // SaveChannelSettings runs.
        iChannelSettingsModel.SelectedChannels = newChannels;
    }

    /// <summary>
    /// Writes the whole general settings model, then the session list on its own.
    /// LoadSessionSettings later merges that list back by path.
    /// </summary>
    public void SaveSettings()
    {
        _ = Directory.CreateDirectory(Path.GetDirectoryName(GeneralSettingsPath) ?? string.Empty);
        CreateJsonTextWriterFile(GeneralSettingsPath, iGeneralSettingsModel);

        _ = Directory.CreateDirectory(Path.GetDirectoryName(SessionSettingsPath) ?? string.Empty);
        CreateJsonTextWriterFile(SessionSettingsPath, iGeneralSettingsModel.SessionSettings);
    }

    public void SaveChannelSettings()
    {
        _ = Directory.CreateDirectory(Path.GetDirectoryName(ChannelSettingsPath) ?? string.Empty);
        // LoadChannelSettings reads the file as the new format only if the serialized object has a
        // SettingsFormatVersion key.
        CreateJsonTextWriterFile(ChannelSettingsPath, iChannelSettingsModel);
    }

    public void SaveGraphChannelAssignments(List<GraphChannelDto> channelAssignments)
    {
        _ = Directory.CreateDirectory(Path.GetDirectoryName(GraphChannelsPath) ?? string.Empty);
        CreateJsonTextWriterFile(GraphChannelsPath, channelAssignments);
    }

    public List<GraphChannelDto> LoadGraphChannelAssignments()
    {
        // The default is a single assignment created with an empty name. It is returned when the
        // file is missing, is not JSON, or deserializes to null.
        List<GraphChannelDto> channelAssignments = [ GraphChannelDto.Create(string.Empty) ];
        if (!File.Exists(GraphChannelsPath))
        {
            return channelAssignments;
        }

        string json = File.ReadAllText(GraphChannelsPath);

        return !IsJson(json) ?
            channelAssignments :
            JsonConvert.DeserializeObject<List<GraphChannelDto>>(json) ?? channelAssignments;
    }

    public void SaveMathsChannels(List<MathsChannel> mathsChannels)
    {
        _ = Directory.CreateDirectory(Path.GetDirectoryName(MathsChannelPath) ?? string.Empty);
        CreateJsonTextWriterFile(MathsChannelPath, mathsChannels);
    }

    public void SaveParameterMappings()
    {
        // The parameter service is resolved on each call, so the current mappings are the ones
        // written.
        ILibraryMathsChannelParameters libraryMathsChannelParameters = IServiceHelper.GetService<ILibraryMathsChannelParameters>();

        _ = Directory.CreateDirectory(Path.GetDirectoryName(ParameterMappingsPath) ?? string.Empty);
        CreateJsonTextWriterFile(ParameterMappingsPath, libraryMathsChannelParameters.ParameterMappings);
    }

    public void LoadParameterMappings()
    {
        if (!File.Exists(ParameterMappingsPath))
        {
            return;
        }

        string json = File.ReadAllText(ParameterMappingsPath);
        if (!IsJson(json))
        {
            return;
        }

        // The loaded dictionary replaces the service's mappings as a whole instead of merging into
        // them.
        Dictionary<MathsChannelParameters, double>? parameterMappings = JsonConvert.DeserializeObject<Dictionary<MathsChannelParameters, double>>(json);
        if (parameterMappings == null)
        {
            return;
        }

        IServiceHelper.GetService<ILibraryMathsChannelParameters>().ParameterMappings = parameterMappings;
    }

    public void SaveChannelMappings()
    {
        // Flattens each named channel into a tuple of key, name, value, standard channel and
        // units. Json.NET writes value tuples as Item1 to Item5, so the element names never reach
        // the file, and the load must use the same tuple shape in the same order.
        List<ChannelMappingDataFormat> channelMappingRecords = IServiceHelper
            .GetService<INamedChannelsModel>()
            .NamedChannels
            .Select(x => (x.Key, x.Value.Name, x.Value.Value, x.Value.StandardChannel, x.Value.Units))
            .ToList();

        _ = Directory.CreateDirectory(Path.GetDirectoryName(ChannelMappingsPath) ?? string.Empty);
        CreateJsonTextWriterFile(ChannelMappingsPath, channelMappingRecords);
    }

    public void LoadChannelMappings()
    {
        if (!File.Exists(ChannelMappingsPath))
        {
            return;
        }

        string json = File.ReadAllText(ChannelMappingsPath);
        if (!IsJson(json))
        {
            return;
        }

        List<ChannelMappingDataFormat>? channelMappingDataFormat = JsonConvert.DeserializeObject<List<ChannelMappingDataFormat>>(json);
        if (channelMappingDataFormat == null)
        {
            return;
        }

        INamedChannelsModel namedChannelsModel = IServiceHelper.GetService<INamedChannelsModel>();
        // Each entry adds or overwrites the channel under its key; keys not in the file are left
        // untouched.
        foreach ((NamedChannels namedChannel, string name, double value, VBoxChannel standardChannel, string units) in
                 channelMappingDataFormat)
        {
            MelmevoChannel channel = new(name, value, standardChannel, units);
            namedChannelsModel.NamedChannels[namedChannel] = channel;
        }
    }

    /// <summary>
    /// The returned flag is always true, so a caller that feeds it back will skip later loads. An
    /// empty list is returned when the flag comes in true, when the file is missing or not JSON, or
    /// when deserialization throws any exception.
    /// </summary>
    public (List<MathsChannel> mathsChannels, bool channelsLoaded) LoadMathsChannels(bool channelsLoaded)
    {
        // Don't load multiple times (if we've already loaded it), or if the file does not exist
        if (channelsLoaded || !File.Exists(MathsChannelPath))
        {
            return (new List<MathsChannel>(), true);
        }

        string json = File.ReadAllText(MathsChannelPath);

        if (!IsJson(json))
        {
            return (new List<MathsChannel>(), true);
        }

        List<MathsChannel>? mathsChannels;
        try
        {
            mathsChannels = JsonConvert.DeserializeObject<List<MathsChannel>>(json);
        }
        catch
        {
            mathsChannels = [];
        }

        return (mathsChannels ?? [], true);
    }

    private void CreateJsonTextWriterFile(string filename, object objectToSerialize)
    {
        // Serializes to a string first, then writes it raw through a JsonTextWriter over a file
        // that File.CreateText creates or truncates.
        string json = JsonConvert.SerializeObject(objectToSerialize);
        using StreamWriter sw = File.CreateText(filename);
        sw.AutoFlush = true;

        using JsonTextWriter writer = new(sw)
        {
            AutoCompleteOnClose = true,
            CloseOutput = true,
        };

        // Write JSON object
        writer.WriteRaw(json);

        // Because CloseOutput is true, closing the writer also closes the StreamWriter before the
        // using declarations dispose both.
        writer.Close();
    }

    /// <summary>
    /// Stores the given XML text unchanged, overwriting RecentFiles.xml.
    /// </summary>
    public void SaveRecentFiles(string serializedXml)
    {
        _ = Directory.CreateDirectory(BaseSettingsPath);
        File.WriteAllText(RecentFilesPath, serializedXml);
    }

    public string LoadRecentFiles()
    {
        _ = Directory.CreateDirectory(BaseSettingsPath);
        // Returns an empty string until a recent-files file has been saved.
        return File.Exists(RecentFilesPath) ? File.ReadAllText(RecentFilesPath) : string.Empty;
    }

    /// <summary>
    /// Returns null, despite the non-nullable return type, when the file does not exist. Otherwise
    /// it loads synchronously and requests only the Time, Latitude and Longitude channels.
    /// </summary>
    public MelmevoDataFile.ParsedData LoadCirFile(string filename)
    {
        return !File.Exists(filename)
            ? null!
            : MelmevoDataFile.LoadSynchronously(
                MelmevoDataFile.RequiredChannel.Time |
                MelmevoDataFile.RequiredChannel.Latitude |
                MelmevoDataFile.RequiredChannel.Longitude,
                0,
                filename);
    }

    public List<int> LoadColourSettings()
    {
        int whiteColour = ColorTranslator.ToWin32(Color.White);

        // The default is 16 entries of white in Win32 colour form. A list read from the file
        // replaces it whole, and its length is not checked against 16.
        List<int> colours = new List<int>(Enumerable.Repeat(whiteColour, 16));

        if (!File.Exists(ColourSettingsPath))
        {
            return colours;
        }

        string loadedColoursJson = File.ReadAllText(ColourSettingsPath);

        return !IsJson(loadedColoursJson)
            ? colours
            : JsonConvert.DeserializeObject<List<int>>(loadedColoursJson) ?? colours;
    }

    public void SaveColourSettings(List<int> win32Colours)
    {
        _ = Directory.CreateDirectory(Path.GetDirectoryName(ColourSettingsPath) ?? string.Empty);
        CreateJsonTextWriterFile(ColourSettingsPath, win32Colours);
    }

    /// <summary>
    /// Empty or whitespace-only text is not JSON. Otherwise the text is parsed in full just to
    /// validate it, and callers parse it again afterwards.
    /// </summary>
    private bool IsJson(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        try
        {
            _ = JToken.Parse(text);
            return true;
        }
        catch (JsonReaderException)
        {
            // If it fails to parse then it is not valid JSON
            return false;
        }
    }
}
