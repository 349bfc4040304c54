/*
 * Loads VBO files into the shared sessions model one at a time, turning each into a session with
 * circuits, laps, video references, sectors and graph channels. AddSessions filters the file list
 * and awaits AddSession for each file in order, collecting any result whose nature is not Success
 * on the request message. AddSession shares progress across files by giving each file eight
 * progress steps within one total. While a file loads it switches the application to Laps mode and
 * suppresses maths channel generation, and each return path restores or finalises that state.
 * Failures are returned as failure messages, never thrown.
 */
using Melmevo.DataSource;
using Melmevo.FileRoutines;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Implementations.Models;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;

namespace CircuitToolsV3.Implementations.Classes
{
    /// <summary>
    /// Coordinates the services that together turn a VBO file into a loaded session; it keeps no
    /// per-load state of its own besides the injected services.
    /// </summary>
    public class SessionFromVboSync : ISessionFromVboSync
    {
        private ISessionService sessionService;
        private ILapService lapService;
        private IVideoService videoService;
        private IGraphService graphService;
        private IFileService fileService;
        private ISettingsService settingsService;
        private IDataService dataService;
        private ISessionsModel sessionsModel;
        private IGraphViewModel graphViewModel;
        private IGeneralSettingsModel generalSettingsModel;

        // Total steps for coordinator
        private const int StepsPerFile = 8;

        public SessionFromVboSync(ISessionService iSessionService, ILapService iLapService, IVideoService iVideoService, IGraphService iGraphService, IFileService iFileService, ISettingsService iSettingsService, IDataService iDataService, ISessionsModel iSessionsModel, IGraphViewModel iGraphViewModel, IGeneralSettingsModel iGeneralSettingsModel)
        {
            sessionService = iSessionService;
            lapService = iLapService;
            videoService = iVideoService;
            graphService = iGraphService;
            fileService = iFileService;
            settingsService = iSettingsService;
            dataService = iDataService;
            sessionsModel = iSessionsModel;
            graphViewModel = iGraphViewModel;
            generalSettingsModel = iGeneralSettingsModel;
        }

        /// <summary>
        /// Adds VBO files into the application.
        /// </summary>
        /// <param name="loadVboMessage">Contains list of filenames.</param>
        public async Task AddSessions(FileOpenRequestMessage loadVboMessage)
        {
            // Shared sector and split state is reset, and gate width and graph mode are taken from
            // general settings, only when no session is loaded yet, so appending files keeps the
            // splits already in use.
            if (this.sessionsModel.SessionModels.Count == 0)
            {
                this.sessionsModel.Sectors = new List<SplitPoint>();
                Global.Instance.Splits = new ObservableCollection<SplitPoint>();
                Global.Instance.GateWidthMetres = (DistanceMetres)this.generalSettingsModel.GateWidthMetres;
                this.graphViewModel.GraphMode = this.generalSettingsModel.GraphMode;
            }

            // Null and empty names are dropped before indexing, so the "file X of Y" numbering and
            // the progress totals count only real files.
            string[] filenames = loadVboMessage.Value.Where(e => !string.IsNullOrEmpty(e)).ToArray();
            for (int i = 0; i < filenames.Length; ++i)
            {
                // Files are awaited one after another, not in parallel, because each load reads
                // and changes the shared sessions model and the shared start/finish.
                IFailureMessage failed = await AddSession(filenames[i], i, filenames.Length);
                if (failed.Nature != FailureNature.Success)
                {
                    loadVboMessage.FailureMessages.Add(failed);
                }
            }
        }

        /// <summary>
        /// The defaults describe a single-file load: no numbering prefix and a progress range of
        /// eight steps.
        /// </summary>
        private async Task<IFailureMessage> AddSession(string filename, int fileNumber = 0, int numberOfFiles = 1)
        {
            // The current mode is captured because the load switches to Laps mode, and the failure
            // and exception paths send this value back.
            SessionMode mode = this.generalSettingsModel.SessionMode;
            try
            {
                // For the second of three files this gives the "file 2 of 3" prefix, and steps is
                // 8, so that file reports progress values 9 to 16 out of a total of 24.
                string numbering = numberOfFiles > 1 ? string.Format(Properties.Resources.FileXOfY, fileNumber + 1, numberOfFiles) : string.Empty;
                int steps = StepsPerFile * fileNumber;

                // A file whose name already matches a loaded session's key is skipped, and nothing
                // is reported as a failure. When it is the last file, the closing signal still has
                // to be sent.
                if (this.sessionsModel.SessionModels.Any(s => s.Key == filename))
                {
                    if (fileNumber + 1 == numberOfFiles)
                    {
                        IServiceHelper.Send(PlainSignalMessage.Create());
                    }

                    return IServiceHelper.GetService<IFailureMessage>();
                }

                // Suppression is cleared again before the graph update at step 8, and on the
                // data-load failure and exception paths.
                this.generalSettingsModel.SuppressMathsChannelGeneration = true;

                // Step 0: Loading Session
                if (fileNumber == 0)
                {
                    // Only the first file starts the progress display, and it sizes the display
                    // for every file. Later files only send updates within their own range.
                    IServiceHelper.Send(ProgressStartMessage.Create(numbering + Properties.Resources.LoadingSession, StepsPerFile * numberOfFiles));
                }

                // Temporarily set session to Laps to optimise processing
                IServiceHelper.Send(SessionModeChangedMessage.Create(SessionMode.Laps));

                // Step 1: Loading VBO
                IServiceHelper.Send(ProgressUpdateMessage.Create(numbering + Properties.Resources.LoadingVbo, steps + 1));

                // The data service returns the parsed data and reports problems through the out
                // failure. On failure the temporary state is undone before returning.
                MelmevoDataFile.ParsedData parsedData = this.dataService.Get(filename, out IFailureMessage failure);
                if (failure.Nature != FailureNature.Success)
                {
                    this.generalSettingsModel.SuppressMathsChannelGeneration = false;
                    IServiceHelper.Send(SessionModeChangedMessage.Create(mode));
                    IServiceHelper.Send(PlainSignalMessage.Create());
                    return failure;
                }

                // Step 2: Parsing VBO
                IServiceHelper.Send(ProgressUpdateMessage.Create(numbering + Properties.Resources.ParsingVbo, steps + 2));

                (ISessionModel sessionModel, List<ICircuitModel> circuitModels) = this.sessionService.CreateSessionModel(parsedData);

                // Check here whether can actually use VBO, remove if not
                if (circuitModels.Count == 0)
                {
                    // When no circuit is recognised, a placeholder circuit with the NotRecognized
                    // name and int.MinValue is added. This means the list is not empty when the
                    // compatibility check runs.
                    CircuitModel circuitModel = new CircuitModel();
                    circuitModel.SetCircuit(Properties.Resources.NotRecognized, int.MinValue);
                    circuitModels.Add(circuitModel);
                }

                if (circuitModels.Count > 0)
                {
                    // Step 3: Check for loaded circuit to reduce processing
                    IServiceHelper.Send(ProgressUpdateMessage.Create(numbering + Properties.Resources.CheckingForSessionSettings, steps + 3));

                    // A file that cannot be combined with the sessions already loaded is rejected
                    // here, with the mode restored and the closing signal sent.
                    if (!this.sessionService.SessionCompatibleWithExisting(sessionModel.DisplayName, circuitModels, out failure))
                    {
                        IServiceHelper.Send(SessionModeChangedMessage.Create(mode));
                        IServiceHelper.Send(PlainSignalMessage.Create());
                        return failure;
                    }

                    // Whole-session circuits are used for the compatibility check and then removed
                    // from this file's circuit list.
                    circuitModels.RemoveAll(c => c.SetAsWholeSessionCircuit);
                }

                if (this.sessionsModel.CircuitModels.Count == 0)
                {
                    // The first file to supply circuits sets the shared circuit list. Later files
                    // keep the existing list.
                    this.sessionsModel.CircuitModels = circuitModels;
                }

                // Settings are loaded and applied to the new session before it picks its circuit
                // from the shared model, so saved choices affect that selection.
                this.fileService.LoadSettings();
                this.settingsService.SettingsToSession(sessionModel);
                sessionModel.SelectCircuit(this.sessionsModel);

                if (this.sessionsModel.StartFinish != null)
                {
                    ICircuitService circuitService = IServiceHelper.GetService<ICircuitService>();
                    // When a start/finish is already set in the shared model, lap data is cut with
                    // it and the separate Finish split, so added files use the same gates.
                    sessionModel.CustomLapData = circuitService.GetLapData(parsedData, this.sessionsModel.StartFinish, this.sessionsModel.Finish);
                }

                ICircuitModel firstWholeSessionCircuitInFile = this.sessionsModel.CircuitModels.FirstOrDefault(c => c.SetAsWholeSessionCircuit);
                if (firstWholeSessionCircuitInFile != null)
                {
                    // The device model comes from the first comment line containing the Model
                    // text, taken after its first colon. For example, "Model: X " gives "X". With
                    // no colon, IndexOf returns -1, so the whole line is kept and trimmed.
                    string model = parsedData.Details.Comments.Lines.FirstOrDefault(l => l.Contains(Properties.Resources.Model));
                    if (!string.IsNullOrEmpty(model))
                    {
                        int colon = model.IndexOf(':');
                        model = model.Substring(colon + 1, model.Length - colon - 1).Trim();
                    }
                    else
                    {
                        // With no such line, the known VBox type name is used, and otherwise the
                        // first comment line. If both are empty, the value falls back to "Unknown"
                        // below.
                        model = parsedData.Details.VBoxType != Melmevo.DataSource.VBoxType.Unknown ? parsedData.Details.VBoxType.ToString() : parsedData.Details.Comments.Lines.FirstOrDefault();
                    }

                    if (string.IsNullOrEmpty(model))
                    {
                        model = "Unknown";
                    }

                    IServiceHelper.Send(CircuitVboxTypeMessage.Create(firstWholeSessionCircuitInFile.Name, model));
                }

                // Step 4: Generate laps
                IServiceHelper.Send(ProgressUpdateMessage.Create(numbering + Properties.Resources.GeneratingLaps, steps + 4));

                // failedLaps is later used to choose between the NoValidGpsData and
                // CircuitNotRecognised failure types.
                this.lapService.CreateLaps(sessionModel, parsedData, out bool scalingChange, out bool failedLaps);

                // Try another section if failed and there is an original start/finish
                if (sessionModel.LapModels.Count == 0 && sessionModel.FileStartFinish != null && !failedLaps)
                {
                    // Clear file start/finish
                    sessionModel.FileStartFinish = null;

                    // This retry runs only when lap creation gave no laps, the file had its own
                    // start/finish (now cleared), and lap creation did not report failed laps.
                    ICircuitService circuitService = IServiceHelper.GetService<ICircuitService>();

                    ICircuitModel newStartingCircuit = null;

                    // Look for another circuit that can be recognised starting from its start/finish or for a circuit with a start/finish on the same section in a different direction for sprints
                    foreach (ICircuitModel circuitModel in circuitModels.Where(c => !c.SetAsWholeSessionCircuit).ToList())
                    {
                        // Candidates are non-whole-session circuits whose original splits contain
                        // their default start/finish. The second match uses the Equals overload
                        // with true.
                        SplitPoint splitPoint = circuitModel.OriginalSplits.FirstOrDefault(s => s.Equals(circuitModel.DefaultStartFinish));

                        if (splitPoint != null)
                        {
                            SplitPoint startSplitPoint = circuitModel.OriginalSplits.FirstOrDefault(s => s.Equals(circuitModel.DefaultStartFinish, true));

                            // Will return a lap if the start/finish can be used to find a lap
                            if (circuitService.GetLapData(parsedData, splitPoint, startSplitPoint).LapCount > 0)
                            {
                                // The first candidate whose gates cut at least one lap is chosen,
                                // and the remaining candidates are not tried.
                                newStartingCircuit = circuitModel;
                                break;
                            }
                        }
                    }

                    if (newStartingCircuit != null)
                    {
                        SplitPoint startSplitPoint = newStartingCircuit.OriginalSplits.FirstOrDefault(s => s.Equals(newStartingCircuit.DefaultStartFinish, true));
                        SplitPoint finishSplitPoint = newStartingCircuit.OriginalSplits.FirstOrDefault(s => s.Equals(newStartingCircuit.DefaultStartFinish));

                        // The chosen circuit's gates become the shared start/finish, so files
                        // loaded later are cut with them at the earlier StartFinish check.
                        this.sessionsModel.StartFinish = startSplitPoint;
                        this.sessionsModel.Finish = finishSplitPoint;

                        sessionModel.CustomLapData = circuitService.GetLapData(parsedData, startSplitPoint, finishSplitPoint);

                        foreach (ICircuitModel circuitModel in circuitModels)
                        {
                            // Selection moves to the chosen circuit alone, and every other circuit
                            // in this file's list is deselected.
                            circuitModel.IsSelected = circuitModel == newStartingCircuit;
                        }

                        // Laps are rebuilt with the extra false argument. The failure set next
                        // reports that the file's own start/finish gave no laps and names the
                        // circuit used instead.
                        this.lapService.CreateLaps(sessionModel, parsedData, out scalingChange, out failedLaps, false);

                        failure = IServiceHelper.GetService<IFailureMessage>();
                        failure.Populate(sessionModel.DisplayName, newStartingCircuit.Name, FailureType.FileStartFinishNoLaps);
                    }
                    else
                    {
                        // With no usable candidate, the shared gates are cleared and laps are
                        // rebuilt without a start/finish.
                        this.sessionsModel.StartFinish = null;
                        this.sessionsModel.Finish = null;
                        this.lapService.CreateLaps(sessionModel, parsedData, out scalingChange, out failedLaps);
                    }
                }

                // Step 5: Check for video
                IServiceHelper.Send(ProgressUpdateMessage.Create(numbering + Properties.Resources.InspectingVideo, steps + 5));

                this.videoService.ObtainVideoInformation(sessionModel);

                // Illegal to add video files on file load, so send the video filenames instead
                string key = sessionModel.Key;
                // For each lap, an own video override gives its filename list, or its single
                // filename when that list is null. Other laps give their own video filename.
                // Duplicates are then removed.
                string[] files = sessionModel.LapModels.SelectMany(l => l.OverrideVideo.UseOwn ? l.OverrideVideo.VideoFilenames ?? new[] { l.OverrideVideo.VideoFilename } : new[] { l.VideoFilename }).Distinct().ToArray();
                if (files.Length == 0)
                {
                    // When no lap provides files, for example when there are no laps, the whole
                    // session's video filenames are used instead.
                    files = sessionModel.WholeSessionModel.VideoFilenames.Distinct().ToArray();
                }

                // The filenames are sent under the session key instead of being added as videos
                // here.
                IServiceHelper.Send(PathAndFilesMessage.Create(key, files));

                // Step 6: Generate whole session
                IServiceHelper.Send(ProgressUpdateMessage.Create(numbering + Properties.Resources.GeneratingWholeSession, steps + 6));

                if (sessionModel.LapModels.Any())
                {
                    // A whole-session lap model is built only when laps exist.
                    this.lapService.CreateWholeSessionLapModel(sessionModel, parsedData, out _);
                }

                // The session is added to the model and gets a view model before the no-laps
                // check, so it stays loaded even when that check reports a failure.
                this.sessionService.AddSessionModel(sessionModel);

                ISessionViewModel sessionViewModel = this.sessionService.AddSessionViewModel(sessionModel);

                // If session has full session circuit selected, but with no laps (so still failed on start/finish), change mode
                if (!sessionModel.LapModels.Any() && sessionModel.WholeSessionModel != null)
                {
                    // A session with a whole-session model but no laps forces All mode, both in
                    // settings and by message.
                    this.generalSettingsModel.SessionMode = SessionMode.All;

                    IServiceHelper.Send(SessionModeChangedMessage.Create(SessionMode.All));

                    // The shared gates are cleared only when no loaded session uses a
                    // whole-session circuit.
                    if (!this.sessionsModel.SessionModels.Any(s => s.Circuit.SetAsWholeSessionCircuit))
                    {
                        this.sessionsModel.StartFinish = null;
                        this.sessionsModel.Finish = null;
                    }

                    failure = IServiceHelper.GetService<IFailureMessage>();

                    if (failedLaps)
                    {
                        failure.Populate(sessionModel.Key, FailureType.NoValidGpsData);
                    }
                    else
                    {
                        failure.Populate(sessionModel.Key, FailureType.CircuitNotRecognised);
                    }
                }

                this.sessionService.SelectFastestLap(sessionViewModel);

                // Step 7: Updating Laps
                IServiceHelper.Send(ProgressUpdateMessage.Create(numbering + Properties.Resources.UpdatingLaps, steps + 7));

                // The reference lap is cleared, and then sectors and lap deltas are regenerated
                // for every loaded session, not only the new one.
                this.sessionService.SetReferenceLap(null);
                IServiceHelper.GetService<ISectorGenerator>().ForAllSessions();
                this.sessionService.UpdateLapDeltasForSessionView();

                List<double> aspects = this.sessionsModel.SessionModels.SelectMany(s => s.VideoFiles.Select(i => i.AspectRatio)).ToList();
                if (aspects.Count > 0)
                {
                    // The largest aspect ratio among all loaded video files is applied. For
                    // example, ratios of 1.33 and 1.78 give 1.78. With no video files, the current
                    // ratio is left unchanged.
                    this.videoService.SetAspectRatio(aspects.Max());
                }

                // Step 8: Updating Graph
                IServiceHelper.Send(ProgressUpdateMessage.Create(numbering + Properties.Resources.UpdatingGraph, steps + 8));

                this.graphService.SetAvailableChannels();
                this.graphService.ApplyChannelSelectionFromSettings();
                this.graphService.SelectDefaultGraphChannels();
                // Suppression ends after defaults are selected and before the selection-state
                // update, so the update runs with maths channel generation allowed.
                this.generalSettingsModel.SuppressMathsChannelGeneration = false;
                this.graphService.UpdateGraphChannelSelectionState();

                // This setting is read through the service helper, not the injected settings
                // field. Ideal lap videos are requested with the new session's index and then with
                // null, and only when it has laps.
                if (IServiceHelper.GetService<IGeneralSettingsModel>().AutogenerateIdealLap)
                {
                    if (sessionModel.LapModels.Any())
                    {
                        int? index = this.sessionsModel.SessionModels.IndexOf(sessionModel);
                        this.videoService.CreateIdealLapVideo(index);
                        this.videoService.CreateIdealLapVideo(null);
                    }
                }

                // The session's settings are written back and saved after all processing, so
                // choices made during the load are persisted.
                this.settingsService.SessionToSettings(sessionModel);
                this.fileService.SaveSettings();

                ISessionsModel sessionsModel = this.sessionsModel;
                if (sessionsModel != null)
                {
                    List<ISessionModel> sessionModels = sessionsModel.SessionModels;
                    if (sessionModels !=null && sessionModels.Count == 1)
                    {
                        ISessionModel onlySessionModel = sessionModels[0];
                        if (onlySessionModel != null)
                        {
                            List<ILapModel> lapModels = onlySessionModel.LapModels;
                            if (lapModels !=null && lapModels.Count == 0)
                            {
                                // The early return applies only when this is the sole session, it
                                // has no laps, no shared start/finish exists, and no failure has
                                // been recorded. It switches to All mode and reports
                                // CircuitNotRecognised without restoring the captured mode.
                                if (sessionsModel.StartFinish == null && failure.Nature == FailureNature.Success)
                                {
                                    this.generalSettingsModel.SessionMode = SessionMode.All;
                                    IServiceHelper.Send(SessionModeChangedMessage.Create(SessionMode.All));

                                    failure = IServiceHelper.GetService<IFailureMessage>();
                                    failure.Populate(sessionModel.Key, FailureType.CircuitNotRecognised);
                                    IServiceHelper.Send(PlainSignalMessage.Create());
                                    return failure;
                                }
                            }
                        }
                    }
                }

                if (sessionModel.LapModels.Any())
                {
                    // The captured mode is restored only when laps exist. Otherwise the All mode
                    // chosen above stays in effect.
                    IServiceHelper.Send(SessionModeChangedMessage.Create(mode));
                }

                // The closing signal is sent once, after the last file. fileNumber is incremented
                // first, so it compares as a 1-based position.
                if (++fileNumber == numberOfFiles)
                {
                    IServiceHelper.Send(PlainSignalMessage.Create());
                }

                return failure;
            }
            catch (Exception e)
            {
                // The innermost exception supplies the message and stack trace. This failure is
                // keyed by filename because a session key may not exist yet, and the temporary
                // load state is undone before returning.
                string message = e.GetBaseException().Message;
                string stackTrace = e.GetBaseException().StackTrace ?? string.Empty;
                IFailureMessage reason = IServiceHelper.GetService<IFailureMessage>(); // Generic error
                reason.Populate(filename, message, stackTrace, FailureType.LoadFailed);
                this.generalSettingsModel.SuppressMathsChannelGeneration = false;
                IServiceHelper.Send(SessionModeChangedMessage.Create(mode));
                IServiceHelper.Send(PlainSignalMessage.Create());
                return reason;
            }
        }
    }
}
