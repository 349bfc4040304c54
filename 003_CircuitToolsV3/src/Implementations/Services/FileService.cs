/*
 * Persists the lap-analysis tool's state as files under one settings folder, and loads or exports
 * run, circuit, split and pit-lane data. Settings are JSON files that are read into shared,
 * injected or service-located models, so loading changes those models in place instead of
 * returning values. For a normal start-up, call LoadSettings, which loads general settings before
 * channel settings and then merges the session list. Most JSON loads quietly fall back to defaults
 * when a file is missing, empty or unparseable. Writes go through WriteFile, which retries and
 * logs IO failures instead of throwing.
 */
using System.IO;
using System.Collections.Concurrent;
using System.Drawing;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Implementations.Models;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Melmevo.DataSource;
using Melmevo.FileRoutines;
using Melmevo.FileRoutines.Win;
using Melmevo.Utilities;
using Melmevo.Utilities.Win;
using Timer = System.Timers.Timer;

namespace CircuitToolsV3.Implementations.Services
{
    /// <inheritdoc cref="IFileService" />
    public class FileService : ServiceBase, IFileService
    {
        #region Fields

        /// <summary>
        /// Shared general-settings model: LoadGeneralSettings and LoadSessionSettings fill it, and
        /// SaveSettings writes it back.
        /// </summary>
        private readonly IGeneralSettingsModel iGeneralSettingsModel;
        /// <summary>
        /// Shared channel-settings model whose SelectedChannels list is replaced by
        /// LoadChannelSettings and serialised whole by SaveChannelSettings.
        /// </summary>
        private readonly IChannelSettingsModel iChannelSettingsModel;

        /// <summary>
        /// The base settings path.
        /// </summary>
        private readonly string BaseSettingsPath;

        /// <summary>
        /// The general settings path.
        /// </summary>
        private readonly string GeneralSettingsPath;

        /// <summary>
        /// The session settingspath.
        /// </summary>
        private readonly string SessionSettingsPath;

        /// <summary>
        /// The maths channel path.
        /// </summary>
        private readonly string MathsChannelPath;

        /// <summary>
        /// The channel settings path.
        /// </summary>
        private readonly string ChannelSettingsPath;

        /// <summary>
        /// The colour settings path.
        /// </summary>
        private readonly string ColourSettingsPath;

        /// <summary>
        /// The channel mapping path.
        /// </summary>
        private readonly string ChannelMappingsPath;

        /// <summary>
        /// The graph channels path.
        /// </summary>
        private readonly string GraphChannelsPath;

        /// <summary>
        /// The parameter mappings path.
        /// </summary>
        private readonly string ParameterMappingsPath;

        /// <summary>
        /// The parameter Vbo open dialogue setting path.
        /// </summary>
        private readonly string vboOpenDialogueSettingPath;

        /// <summary>
        /// The recent file path.
        /// </summary>
        private readonly string RecentFilesPath;

        #endregion

        #region Constructors

        /// <summary>
        /// Initialises a new instance of the <see cref="FileService"/> class.
        /// </summary>
        /// <param name="iGeneralSettingsModel">An instance of a class with an <see cref="IGeneralSettingsModel"/> interface.</param>
        /// <param name="iChannelSettingsModel">An instance of a class with an <see cref="IChannelSettingsModel"/> interface.</param>
        public FileService(IGeneralSettingsModel iGeneralSettingsModel, IChannelSettingsModel iChannelSettingsModel)
            : this(
                  iGeneralSettingsModel,
                  iChannelSettingsModel,
                  GetApplicationSettingsPath(iGeneralSettingsModel))
        {
        }

        /// <summary>
        /// Initialises a new instance of the <see cref="FileService"/> class.
        /// </summary>
        /// <param name="iGeneralSettingsModel">An instance of a class with an <see cref="IGeneralSettingsModel"/> interface.</param>
        /// <param name="iChannelSettingsModel">An instance of a class with an <see cref="IChannelSettingsModel"/> interface.</param>
        /// <param name="baseSettingsPath">The base settings path.</param>
        /// <param name="generalSettingsPath">The general settings path.</param>
        /// <param name="sessionSettingsPath">The session settings path.</param>
        /// <param name="mathsChannelPath">The maths channel path.</param>
        /// <param name="channelSettingsPath">The channel settings path.</param>
        /// <param name="colourSettingsPath">The colour settings path.</param>
        /// <param name="channelMappingsPath">The channel mappings path.</param>
        /// <param name="graphChannelsPath">The graph channels path.</param>
        /// <param name="parameterMappingsPath">The parameter mappings path.</param>
        /// <param name="parameterVboOpenDialogueSettingPath">The VBO open dialogue setting path.</param>
        /// <param name="recentFilesPath">The recent file path.</param>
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
            // Every file name below is combined with the base folder; Path.Combine returns an
            // absolute override unchanged, so a test can point a single file elsewhere.
            this.iGeneralSettingsModel = iGeneralSettingsModel;
            this.iChannelSettingsModel = iChannelSettingsModel;
            this.BaseSettingsPath = baseSettingsPath;
            this.GeneralSettingsPath = Path.Combine(this.BaseSettingsPath, generalSettingsPath ?? "GeneralSettings.json");
            this.SessionSettingsPath = Path.Combine(this.BaseSettingsPath, sessionSettingsPath ?? "SessionSettings.json");
            this.MathsChannelPath = Path.Combine(this.BaseSettingsPath, mathsChannelPath ?? "MathsChannels.json");
            this.ChannelSettingsPath = Path.Combine(this.BaseSettingsPath, channelSettingsPath ?? "ChannelSettings.json");
            this.ColourSettingsPath = Path.Combine(this.BaseSettingsPath, colourSettingsPath ?? "ColourSettings.json");
            this.ChannelMappingsPath = Path.Combine(this.BaseSettingsPath, channelMappingsPath ?? "ChannelMappings.json");
            this.GraphChannelsPath = Path.Combine(this.BaseSettingsPath, graphChannelsPath ?? "GraphChannels.json");
            this.ParameterMappingsPath = Path.Combine(this.BaseSettingsPath, parameterMappingsPath ?? "ParameterMappings.json");
            this.vboOpenDialogueSettingPath = Path.Combine(this.BaseSettingsPath, parameterVboOpenDialogueSettingPath ?? "VboOpenDialogueSettings.json");
            // Recent files are stored as XML that the caller has already serialised, unlike the
            // other files, which are JSON.
            this.RecentFilesPath = Path.Combine(this.BaseSettingsPath, recentFilesPath ?? "RecentFiles.xml");
        }
        #endregion

        #region Properties

        /// <summary>
        /// Static because the chained constructor call has to work out the base folder before the
        /// instance exists.
        /// </summary>
        private static string GetApplicationSettingsPath(IGeneralSettingsModel? iGeneralSettingsModel = null)
        {
            // Falls back to the service locator when no model is passed, so that a model is always
            // available to check for test mode.
            var iGeneralSettingsModelToUse = iGeneralSettingsModel ?? IServiceHelper.GetService<IGeneralSettingsModel>();
            if (!iGeneralSettingsModelToUse.IsInTestMode)
            {
                // Normal runs keep settings in a per-user folder under local application data.
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ExampleVendor", "CircuitToolsV3");
            }

            // In test mode the folder sits under a root taken from an environment variable; if
            // that variable is unset, the empty root gives a path relative to the current
            // directory.
            return Path.Combine(
                Environment.GetEnvironmentVariable("RLTestData") ?? string.Empty,
                "CircuitTools", "ApplicationSettings");

        }

        #endregion

        #region Methods

        #region Interface methods

        /// <inheritdoc />
        public void ExportSplits()
        {
            // Request/response message: whoever handles it fills Response with every split
            // currently defined.
            var getAllSplitsMessage = SplitPointsRequestMessage.Create();
            IServiceHelper.Send(getAllSplitsMessage);
            // Nothing is saved when no handler answered, so there is no empty file to write.
            if (getAllSplitsMessage.HasReceivedResponse)
            {
                Melmevo.FileRoutines.Win.SplitFile.Save(getAllSplitsMessage.Response);
            }
        }

        /// <inheritdoc />
        public void ImportSplits()
        {
            // The load is asynchronous, and GetSplitPoints is the callback that receives the
            // result.
            Melmevo.FileRoutines.Win.SplitFile.Load(this.GetSplitPoints);
        }

        /// <summary>
        /// Sends the loaded split points either to sector creation or to the split list, depending
        /// on whether the map view is in sector-editing mode.
        /// </summary>
        private void GetSplitPoints(Melmevo.FileRoutines.SplitFile.LoadCompleteEventArgs eventArgs)
        {
            // If the user has cancelled do nothing
            if (eventArgs.SplitPoints == null)
            {
                // A null SplitPoints list means the load dialogue was cancelled, so nothing is
                // sent.
                return;
            }

            // If the user is editing sectors then send message to start creating new sectors using the number of splits loaded
            if (IServiceHelper.GetService<IMapViewModel>().IsEditingSectors)
            {
                // In sector-editing mode the whole event args object is forwarded so the receiver
                // can build sectors from the loaded points, and the split list is left unchanged.
                IServiceHelper.Send(SplitEditCommandMessage.Create(
                    SplitEditCommandMessage.SplitEditCommandType.Load,
                    null,
                    eventArgs));
                return;
            }

            // Set the splits
            IServiceHelper.Send(SplitPointListMessage.Create(eventArgs.SplitPoints));
        }

        /// <inheritdoc />
        public void ExportPitLane(string filename, string circuitName, List<(double Lat, double Lon)> data)
        {
            // Spaces become underscores and the name is capped at 16 characters, with any trailing
            // underscores trimmed. For example, "Long Track Name A Extra" becomes
            // "Long_Track_Name_" after the cut and then "Long_Track_Name".
            circuitName = circuitName.Length > 16
                ? circuitName.Replace(' ', '_').Substring(0, 16).TrimEnd('_')
                : circuitName.Replace(' ', '_').TrimEnd('_');

            // Exactly the first four points are written, each as latitude then longitude to 8
            // decimals with an invariant decimal point. Fewer than four points throws, and any
            // extra points are ignored.
            var miniCirText = FormattableString.Invariant($"PIT {circuitName} {data[0].Lat:F8} {data[0].Lon:F8} {data[1].Lat:F8} {data[1].Lon:F8} {data[2].Lat:F8} {data[2].Lon:F8} {data[3].Lat:F8} {data[3].Lon:F8}{Environment.NewLine}");
            // Overwrites the target with one line of text in code page 1252.
            File.WriteAllText(filename, miniCirText, System.Text.Encoding.GetEncoding(1252));
        }

        /// <inheritdoc />
        public void ExportChannels(string filename, string sessionKey, int lapNumber)
        {
            // The lap's samples, as loaded, are written one row per sample with every channel, in
            // the columns of the all-samples export; an unknown session or lap writes nothing.
            var lap = IServiceHelper.GetService<ISessionsModel>().SessionModels.FirstOrDefault(s => s.Key == sessionKey)?
                .LapModels.FirstOrDefault(l => l.LapNumber == lapNumber);
            if (lap is null || lap.SampleModels.Count == 0) return;
            var csvContent = new System.Text.StringBuilder();
            ExportService.AddCSVChannelHeader(csvContent, lap.SampleModels[0]);
            lap.SampleModels.ForEach(sample => ExportService.AddCSVChannelEntry(csvContent, sample));
            File.WriteAllText(filename, csvContent.ToString());
        }

        /// <inheritdoc />
        public MelmevoDataFile.ParsedData LoadVbo(string filename)
        {
            // Load the vbo file
            var parsedData = new MelmevoDataFile.ParsedData();
            // Blocks the calling thread until the asynchronous loader calls back, which turns the
            // callback-based library into a synchronous method.
            using var waiter = new ManualResetEvent(false);

            void LoadComplete(MelmevoDataFile.LoadCompleteEventArgs eventArgs)
            {
                parsedData = eventArgs.ParsedData;
                waiter.Set();
            }

            // The load is started on a worker task, and the caller waits for LoadComplete or for
            // the catch block to release the waiter.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    // Start by loading all channels - and, separately, all calculated channels
                    var requiredChannel = Enum.GetValues<MelmevoDataFile.RequiredChannel>().Where(i => i != MelmevoDataFile.RequiredChannel.Mandatory)
                        .Aggregate(MelmevoDataFile.RequiredChannel.None, (current, requiredChannel) => current | requiredChannel);
                    // Every calculated-channel flag is OR-ed together so that all derived channels
                    // are produced. The raw-channel mask above does the same but leaves out
                    // Mandatory.
                    var requiredCalculatedChannel = Enum.GetValues<MelmevoDataFile.RequiredCalculatedChannel>()
                        .Aggregate(MelmevoDataFile.RequiredCalculatedChannel.None, (current, requiredCalculatedChannel) => current | requiredCalculatedChannel);
                    // Call the load which returns a data parser object
                    MelmevoDataFile.Load(requiredChannel, requiredCalculatedChannel, filename, LoadComplete);
                }
                catch (Exception exception)
                {
                    // On failure the waiter is still released, so the caller gets back the empty
                    // ParsedData created above instead of waiting for ever.
                    RLLogger.GetLogger().LogException(exception, false);
                    waiter.Set();
                }
            });

            // Returns whatever LoadComplete stored. The waiter is disposed only after this method
            // returns, once it has been signalled.
            waiter.WaitOne();
            return parsedData;
        }

        /// <summary>
        /// Notes sit next to the run file under the same name with a ".metadata" extension; for
        /// example, "run1.vbo" gives "run1.metadata".
        /// </summary>
        private static string MetadataSidecarPath(string vboPath)
        {
            return Path.ChangeExtension(vboPath, ".metadata");
        }

        /// <inheritdoc />
        public void SaveCircuitNotes(string filename, IReadOnlyList<CircuitNote> notes)
        {
            // There is no sidecar path to derive without a file name, so nothing is written.
            if (string.IsNullOrEmpty(filename))
            {
                return;
            }

            try
            {
                var sidecarPath = MetadataSidecarPath(filename);
                // A note is kept if it has text, a sample index, or both label coordinates. A note
                // with only one of the two label coordinates and nothing else is dropped.
                var persistable = notes.Where(n =>
                        !string.IsNullOrEmpty(n.Text) ||
                        n.SampleIndex.HasValue ||
                        (n.LabelLat.HasValue && n.LabelLon.HasValue))
                    .ToList();

                // When nothing is worth keeping, any existing sidecar is deleted so that old notes
                // do not come back on the next load.
                if (persistable.Count == 0)
                {
                    if (File.Exists(sidecarPath))
                    {
                        File.Delete(sidecarPath);
                    }

                    return;
                }

                var metadata = new CircuitNotesMetadata
                {
                    Notes = persistable
                };

                // Overwrites the sidecar with indented JSON. Any failure in this method is logged
                // and swallowed, so a save of notes never throws.
                File.WriteAllText(sidecarPath, JsonConvert.SerializeObject(metadata, Formatting.Indented));
            }
            catch (Exception exception)
            {
                RLLogger.GetLogger().LogException(exception, false);
            }
        }

        /// <inheritdoc />
        public List<CircuitNote> LoadCircuitNotes(string filename)
        {
            // Every failure path returns a new empty list, so callers never get null.
            if (string.IsNullOrEmpty(filename))
            {
                return new List<CircuitNote>();
            }

            try
            {
                var sidecarPath = MetadataSidecarPath(filename);
                if (!File.Exists(sidecarPath))
                {
                    return new List<CircuitNote>();
                }

                var metadata = JsonConvert.DeserializeObject<CircuitNotesMetadata>(File.ReadAllText(sidecarPath));
                // Notes without an Id are discarded, and a JSON null or a missing Notes property
                // gives an empty list.
                return metadata?.Notes?.Where(n => !string.IsNullOrWhiteSpace(n.Id)).ToList()
                    ?? new List<CircuitNote>();
            }
            catch (Exception exception)
            {
                // A corrupt or unreadable sidecar is logged and treated as having no notes.
                RLLogger.GetLogger().LogException(exception, false);
                return new List<CircuitNote>();
            }
        }

        /// <inheritdoc />
        public void LoadSettings()
        {
            // If the general settings were loaded then we don't need to load them again
            if (!this.iGeneralSettingsModel.SettingsLoaded)
            {
                // Do the general settings first as loading the channel settings will require the default channels to be populated
                this.LoadGeneralSettings();

                // Mark settings as loaded so that we don't load them again
                this.iGeneralSettingsModel.SettingsLoaded = true;
            }

            // Load the channel settings
            this.LoadChannelSettings();

            // Load the session settings, which appends (based on uniqueness) to the already loaded dictionary
            this.LoadSessionSettings(this.SessionSettingsPath);
        }

        /// <inheritdoc />
        public IVboOpenDialogueSettings LoadFileOpenDialogueSettings()
        {
            // A missing, empty or non-JSON file gives default dialogue settings instead of an
            // error.
            if (!File.Exists(this.vboOpenDialogueSettingPath))
            {
                return new VboOpenDialogueSettings();
            }

            var json = File.ReadAllText(this.vboOpenDialogueSettingPath);
            // Zero-length text is rejected before the parse check; IsJsonConvertible would reject
            // it as well.
            if (json.Length == 0 || !IsJsonConvertible(json))
            {
                return new VboOpenDialogueSettings();
            }

            return JsonConvert.DeserializeObject<VboOpenDialogueSettings>(json) ?? new VboOpenDialogueSettings();
        }

        /// <inheritdoc />
        public void SaveFileOpenDialogueSettings(IVboOpenDialogueSettings settings)
        {
            // Makes sure the settings folder exists before writing, because WriteFile does not
            // create it.
            Directory.CreateDirectory(Path.GetDirectoryName(this.vboOpenDialogueSettingPath) ?? string.Empty);
            this.WriteFile(this.vboOpenDialogueSettingPath, settings);
        }

        /// <inheritdoc />
        public void LoadGeneralSettings()
        {
            // Creates the settings folder even when there is nothing to read, so later saves have
            // somewhere to go.
            Directory.CreateDirectory(this.BaseSettingsPath);

            // On first run there is no file, so the model keeps its defaults and is marked loaded.
            if (!File.Exists(this.GeneralSettingsPath))
            {
                this.iGeneralSettingsModel.SettingsLoaded = true;
                return;
            }

            // Read file with retry to handle concurrent access from another instance
            var text = string.Empty;
            // Up to three read attempts with 200 ms between them. On the third IOException the
            // error is logged and the method returns without setting SettingsLoaded.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    text = File.ReadAllText(this.GeneralSettingsPath);
                    break;
                }
                catch (IOException) when (attempt < 2)
                {
                    // Only the first two failures sleep and retry; the exception filter sends the
                    // last failure to the logging catch below.
                    Thread.Sleep(200);
                }
                catch (IOException exception)
                {
                    RLLogger.GetLogger().LogException(exception, false);
                    return;
                }
            }

            if (!IsJsonConvertible(text))
            {
                return;
            }

            // Parsed once into a JObject so that each property can be looked up by name below.
            var jsonObject = JObject.Parse(text);


            // Only public properties of the model's runtime type that carry JsonProperty are
            // restored. Names are matched exactly against the JSON keys, and keys with no matching
            // property are ignored.
            foreach (var property in this.iGeneralSettingsModel.GetType().GetProperties().Where(p => p.GetCustomAttributes(typeof(JsonPropertyAttribute), false).Any()).ToList())
            {
                var setMethod = property.GetSetMethod();
                if (setMethod is null)
                {
                    continue;
                }

                // The target type comes from the setter's parameter, so a setter without a getter
                // still gets its value converted correctly.
                var propertyType = setMethod.GetParameters()[0].ParameterType;

                var jValue = jsonObject[property.Name];
                if (jValue is null)
                {
                    continue;
                }

                object? value;
                try
                {
                    // Token values that cannot be converted to the property's type are skipped,
                    // and the property keeps its current value.
                    value = Convert.ChangeType(jValue, propertyType);
                }
                catch (Exception)
                {
                    // Unable to convert object
                    continue;
                }

                // Sets the value through reflection directly on the shared model instance.
                setMethod.Invoke(this.iGeneralSettingsModel, [value]);
            }

            // A saved UserDefined sector mode is never restored; it is replaced with MaxSpeed at
            // every load.
            if (this.iGeneralSettingsModel.SectorGenerationMode == SectorGenerationMode.UserDefined)
            {
                this.iGeneralSettingsModel.SectorGenerationMode = SectorGenerationMode.MaxSpeed;
            }

            // These two flags are forced on every load whatever the file holds, so saved values
            // for them have no effect.
            this.iGeneralSettingsModel.UseVideoFrameRecovery = true;
            this.iGeneralSettingsModel.ShowCornerMarkers = false;

            this.iGeneralSettingsModel.SettingsLoaded = true;
        }

        /// <summary>
        /// Loads the session settings.
        /// </summary>
        /// <param name="sessionSettingsPath">The session settings path.</param>
        private void LoadSessionSettings(string sessionSettingsPath)
        {
            // Merges sessions from the file into the model's existing list instead of replacing
            // it.
            if (!File.Exists(sessionSettingsPath))
            {
                return;
            }

            var json = File.ReadAllText(sessionSettingsPath);
            if (!IsJsonConvertible(json))
            {
                return;
            }

            // A JSON null deserialises to null and is treated like a missing file.
            var sessionsList = JsonConvert.DeserializeObject<List<SessionSettingsModel>>(json);
            if (sessionsList is null)
            {
                return;
            }
            foreach (var sessionSettingsModel in sessionsList)
            {
                // Sessions are unique by Path, compared without regard to case. For example, a
                // file entry "C:\Runs\A.vbo" is skipped when "c:\runs\a.vbo" is already in the
                // list, and the existing entry stays as it is.
                if (!this.iGeneralSettingsModel.SessionSettings.Exists(s => string.Equals(s.Path, sessionSettingsModel.Path, StringComparison.InvariantCultureIgnoreCase)))
                {
                    this.iGeneralSettingsModel.SessionSettings.Add(sessionSettingsModel);
                }
            }
        }

        /// <inheritdoc />
        public void LoadChannelSettings()
        {
            // Leaves SelectedChannels untouched when the file is missing, empty or not JSON.
            if (!File.Exists(this.ChannelSettingsPath))
            {
                return;
            }

            var json = File.ReadAllText(this.ChannelSettingsPath);
            if (json.Length == 0 || !IsJsonConvertible(json))
            {
                return;
            }

            // Detect format: old format is a bare JSON array, new format has "SettingsFormatVersion"
            try
            {
                // An object with a SettingsFormatVersion key is the current format, and anything
                // else (normally a bare array) is taken as the older format.
                var root = JToken.Parse(json);
                if (root.Type == JTokenType.Object && root["SettingsFormatVersion"] is not null)
                {
                    this.LoadChannelSettingsFromNewFormat(json);
                }
                else
                {
                    this.LoadChannelSettingsFromOldFormat(json);
                }
            }
            catch (JsonReaderException)
            {
                // If we can't parse it, just don't load any channel settings
            }
        }

        /// <summary>
        /// Only SelectedChannels is copied from the file; any other properties it holds are
        /// ignored.
        /// </summary>
        private void LoadChannelSettingsFromNewFormat(string json)
        {
            var model = JsonConvert.DeserializeObject<ChannelSettingsModel>(json);
            if (model is null)
            {
                return;
            }

            // Replaces the shared list with the deserialised one; nothing is merged.
            this.iChannelSettingsModel.SelectedChannels = model.SelectedChannels;
        }

        /// <summary>
        /// Rebuilds SelectedChannels from the older array of "Group|Channel" strings, in the order
        /// they appear in the file.
        /// </summary>
        private void LoadChannelSettingsFromOldFormat(string json)
        {
            // Old format: JSON array of strings where each element is "GroupName|ChannelName"
            var appendedNames = JsonConvert.DeserializeObject<List<string>>(json) ?? [];
            var colonyChannels = new List<ChannelSettingsChannelModel>();
            for (var i = 0; i < appendedNames.Count; i++)
            {
                // Splits on every '|', so only the first segment is the group.
                var parts = appendedNames[i].Split('|');
                // The rest is joined back, so channel names that contain '|' survive. For example,
                // "Engine|Oil|Temp" gives group "Engine" and channel "Oil|Temp", while an entry
                // with no '|' gives an empty channel name.
                var channelName = string.Join('|', parts[1..]);
                colonyChannels.Add(new ChannelSettingsChannelModel
                {
                    ChannelName = channelName,
                    GraphIndex = i,
                    GroupName = parts[0]
                });
            }
            // Each channel's GraphIndex is its position in the older array, starting at zero.
            this.iChannelSettingsModel.SelectedChannels = colonyChannels;
        }

        /// <inheritdoc />
        public void SaveSettings()
        {
            // Create directories
            Directory.CreateDirectory(Path.GetDirectoryName(this.GeneralSettingsPath) ?? string.Empty);
            // Serialises the model's runtime type with default JSON settings, so the public
            // properties it exposes decide what is written.
            this.WriteFile(this.GeneralSettingsPath, this.iGeneralSettingsModel);
            Directory.CreateDirectory(Path.GetDirectoryName(this.SessionSettingsPath) ?? string.Empty);
            // The session list is written to its own file, which LoadSessionSettings later merges
            // back.
            this.WriteFile(this.SessionSettingsPath, this.iGeneralSettingsModel.SessionSettings);
        }

        /// <inheritdoc />
        public void SaveChannelSettings()
        {
            // Create directories
            Directory.CreateDirectory(Path.GetDirectoryName(this.ChannelSettingsPath) ?? string.Empty);
            // The entire channel-settings model is written, including the SettingsFormatVersion
            // that LoadChannelSettings uses to detect the current format.
            this.WriteFile(this.ChannelSettingsPath, this.iChannelSettingsModel);
        }

        /// <inheritdoc />
        public void SaveGraphChannelAssignments(List<GraphChannelDto> channelAssignments)
        {
            // Create directories
            Directory.CreateDirectory(Path.GetDirectoryName(this.GraphChannelsPath) ?? string.Empty);
            // Stores the list exactly as passed; LoadGraphChannelAssignments reads it back without
            // changes.
            this.WriteFile(this.GraphChannelsPath, channelAssignments);
        }

        /// <inheritdoc />
        public List<GraphChannelDto> LoadGraphChannelAssignments()
        {
            // The fallback layout is a single panel created from an empty string, so the graph
            // view always has at least one panel when nothing usable is stored.
            var defaultPanels = new List<GraphChannelDto>
            {
                GraphChannelDto.Create(string.Empty, null, null, null, false)
            };

            if (!File.Exists(this.GraphChannelsPath))
            {
                return defaultPanels;
            }

            var json = File.ReadAllText(this.GraphChannelsPath);
            if (!IsJsonConvertible(json))
            {
                return defaultPanels;
            }

            // A JSON null also falls back to the single default panel.
            return JsonConvert.DeserializeObject<List<GraphChannelDto>>(json) ?? defaultPanels;
        }

        /// <inheritdoc />
        public void SaveMathsChannels(List<MathsChannel> mathsChannels)
        {
            // Create directories
            Directory.CreateDirectory(Path.GetDirectoryName(this.MathsChannelPath) ?? string.Empty);
            // LoadMathsChannels reads this file back and keeps a backup copy if it turns out to be
            // corrupt.
            this.WriteFile(this.MathsChannelPath, mathsChannels);
        }

        /// <inheritdoc />
        public void SaveParameterMappings()
        {
            // Parameter mappings belong to a shared service and are fetched from the service
            // locator instead of being injected.
            var libraryMathsChannelParameters = IServiceHelper.GetService<ILibraryMathsChannelParameters>();
            // Create directories
            Directory.CreateDirectory(Path.GetDirectoryName(this.ParameterMappingsPath) ?? string.Empty);
            this.WriteFile(this.ParameterMappingsPath, libraryMathsChannelParameters.ParameterMappings);
        }

        /// <inheritdoc />
        public void LoadParameterMappings()
        {
            if (!File.Exists(this.ParameterMappingsPath))
            {
                return;
            }

            var json = File.ReadAllText(this.ParameterMappingsPath);
            if (!IsJsonConvertible(json))
            {
                return;
            }

            // Enum keys are read back by name, so renaming a MathsChannelParameters member makes
            // existing files fail to load.
            var parameterMappings = JsonConvert.DeserializeObject<Dictionary<MathsChannelParameters, double>>(json);
            if (parameterMappings is null)
            {
                return;
            }
            var libraryMathsChannelParameters = IServiceHelper.GetService<ILibraryMathsChannelParameters>();
            // Replaces the shared dictionary as a whole, so keys that are not in the file are
            // lost.
            libraryMathsChannelParameters.ParameterMappings = parameterMappings;
        }

        /// <inheritdoc />
        public void SaveChannelMappings()
        {
            // Each named channel becomes a value tuple. Json.NET writes tuple fields as Item1 to
            // Item5 and drops the element names, so this order has to match the tuple type in
            // LoadChannelMappings.
            var namedChannelsDict = IServiceHelper.GetService<INamedChannelsModel>().NamedChannels.Select(x => (
                Key: x.Key,
                x.Value.Name,
                x.Value.Value,
                x.Value.StandardChannel,
                x.Value.Units)).ToList();
            // Create directories
            Directory.CreateDirectory(Path.GetDirectoryName(this.ChannelMappingsPath) ?? string.Empty);
            this.WriteFile(this.ChannelMappingsPath, namedChannelsDict);
        }

        /// <inheritdoc />
        public void LoadChannelMappings()
        {
            if (!File.Exists(this.ChannelMappingsPath))
            {
                return;
            }

            var json = File.ReadAllText(this.ChannelMappingsPath);
            if (!IsJsonConvertible(json))
            {
                return;
            }

            // Fields are matched by position (Item1 to Item5), in the same order that
            // SaveChannelMappings writes them.
            var NamedChannelDict = JsonConvert.DeserializeObject<List<(NamedChannels Key, string Name, double Value, VBoxChannel StandardChannel, string Units)>>(json);
            if (NamedChannelDict is null)
            {
                return;
            }

            var namedChannels = IServiceHelper.GetService<INamedChannelsModel>();
            foreach (var (namedChannel, name, value, standardChannel, units) in NamedChannelDict)
            {
                var rlChannel = new MelmevoChannel(name, value, standardChannel, units);
                // The indexer adds or overwrites entries, so named channels that are not in the
                // file keep their current values.
                namedChannels.NamedChannels[namedChannel] = rlChannel;
            }
        }

        /// <inheritdoc />
        public (List<MathsChannel> Channels, bool ChannelsLoaded) LoadMathsChannels(bool channelsLoaded)
        {
            // When channels are already loaded, or there is no file, an empty list is returned.
            // The flag returned is always true, whichever path is taken.
            if (channelsLoaded || !File.Exists(this.MathsChannelPath))
            {
                return (new List<MathsChannel>(), true);
            }

            var json = File.ReadAllText(this.MathsChannelPath);
            if (!IsJsonConvertible(json))
            {
                return (new List<MathsChannel>(), true);
            }

            List<MathsChannel>? mathsChannels;
            try
            {
                // Text that parses as JSON but does not have the shape of a MathsChannel list
                // throws here, not in IsJsonConvertible.
                mathsChannels = JsonConvert.DeserializeObject<List<MathsChannel>>(json);
            }
            catch (JsonException exception)
            {
                RLLogger.GetLogger().LogException(exception, false);
                try
                {
                    // The corrupt file is copied, overwriting any earlier backup, to the same name
                    // with ".bak" appended, for example "MathsChannels.json.bak". The next save
                    // can then replace the original without losing it.
                    var backupPath = this.MathsChannelPath + ".bak";
                    File.Copy(this.MathsChannelPath, backupPath, overwrite: true);
                    RLLogger.GetLogger().LogShortMessage($"Corrupt maths-channel file backed up to '{backupPath}'.");
                }
                catch (IOException backupException)
                {
                    RLLogger.GetLogger().LogException(backupException, false);
                }
                mathsChannels = new List<MathsChannel>();
            }
            // A JSON null or a failed deserialisation both give an empty list.
            return (mathsChannels ?? new List<MathsChannel>(), true);
        }

        /// <summary>
        /// Writes the file.
        /// </summary>
        /// <param name="filename">The filename.</param>
        /// <param name="objectToSerialize">The object to serialise.</param>
        private void WriteFile(string filename, object? objectToSerialize)
        {
            // Up to three attempts with 200 ms between them. A failure on the last attempt is
            // logged and not rethrown, so callers cannot tell when a save failed.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    // CreateText truncates any existing file, so a failed write can leave it
                    // partly written.
                    var json = JsonConvert.SerializeObject(objectToSerialize);
                    using var writer = File.CreateText(filename);
                    writer.AutoFlush = true;
                    using var jWriter = new JsonTextWriter(writer);
                    jWriter.AutoCompleteOnClose = true;
                    jWriter.CloseOutput = true;
                    // The whole object is serialised to a string first and written raw. Closing
                    // the writer also closes the underlying file because CloseOutput is set.
                    jWriter.WriteRaw(json);
                    jWriter.Close();
                    break; // Success
                }
                catch (IOException) when (attempt < 2)
                {
                    Thread.Sleep(200);
                }
                catch (IOException exception)
                {
                    // The loop ends after the third attempt, so this last failure ends the save.
                    RLLogger.GetLogger().LogException(exception, false);
                }
            }
        }

        /// <inheritdoc />
        public void SaveRecentFiles(string serializedXml)
        {
            Directory.CreateDirectory(this.BaseSettingsPath);
            // Writes to a temporary file and then replaces the target, so a reader never sees a
            // half-written recent-files list. Unlike WriteFile, failures here propagate to the
            // caller.
            var tempPath = this.RecentFilesPath + ".tmp";
            File.WriteAllText(tempPath, serializedXml);
            // Overwrite lets the move replace an existing list; the temporary file is left behind
            // only if the move fails.
            File.Move(tempPath, this.RecentFilesPath, overwrite: true);
        }

        /// <inheritdoc />
        public string LoadRecentFiles()
        {
            // Creates the folder as a side effect even though it only reads.
            Directory.CreateDirectory(this.BaseSettingsPath);
            if (File.Exists(this.RecentFilesPath))
            {
                return File.ReadAllText(this.RecentFilesPath);
            }

            // An empty string means there are no saved recent files, and callers must treat it as
            // empty rather than as XML.
            return string.Empty;
        }

        /// <inheritdoc />
        public void DeleteRecentFiles()
        {
            // Deleting a list that does not exist does nothing.
            if (File.Exists(this.RecentFilesPath))
            {
                File.Delete(this.RecentFilesPath);
            }
        }

        /// <inheritdoc />
        public MelmevoDataFile.ParsedData? LoadCirFile(string filename)
        {
            if (File.Exists(filename))
            {
                // Circuit files load synchronously with GPS channels only and no calculated
                // channels, unlike LoadVbo, which asks for everything.
                var parsedData = MelmevoDataFile.LoadSynchronously(MelmevoDataFile.RequiredChannel.GPS,
                    MelmevoDataFile.RequiredCalculatedChannel.None,
                    filename);
                return parsedData;
            }

            // Null, not an exception, tells the caller that the file does not exist.
            return null;
        }

        /// <inheritdoc />
        public List<int> LoadColourSettings()
        {
            // The default is 16 custom-colour slots, all white in Win32 colour format.
            var win32Colours = Enumerable.Repeat(ColorTranslator.ToWin32(Color.White), 16).ToList();
            if (!File.Exists(this.ColourSettingsPath))
            {
                return win32Colours;
            }

            var json = File.ReadAllText(this.ColourSettingsPath);
            if (!IsJsonConvertible(json))
            {
                return win32Colours;
            }

            // The stored list is returned as it is; its length is not checked against the 16
            // default slots.
            var colours = JsonConvert.DeserializeObject<List<int>>(json);
            return colours ?? win32Colours;
        }

        /// <inheritdoc />
        public void SaveColourSettings(List<int> win32Colours)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(this.ColourSettingsPath) ?? string.Empty);
            // The list is stored as it is, and LoadColourSettings returns it without changes.
            this.WriteFile(this.ColourSettingsPath, win32Colours);
        }

        /// <summary>
        /// returns if the strig is a json string
        /// </summary>
        /// <param name="text"></param>
        /// <returns>boolean</returns>
        private bool IsJsonConvertible(string text)
        {
            // Null, empty or whitespace-only text is never treated as JSON.
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            try
            {
                // Parses the whole text only to check that it is well-formed JSON and throws the
                // result away; callers then parse it again.
                _ = JToken.Parse(text);
                return true;
            }
            catch (JsonReaderException)
            {
                return false;
            }
        }
        #endregion

        #endregion
    }

}
