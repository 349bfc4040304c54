/*
 * Loads each requested data file in turn as a session, reporting progress on a splash screen with
 * eight steps per file and collecting a failure message for each file that does not load cleanly.
 * For each file the data is read and parsed into a session model and candidate circuits. The
 * circuits are checked against sessions already loaded, and stored settings are applied. Laps are
 * then built, falling back to another circuit's first split as start line when the file's own
 * start/finish gives no laps. Video, whole-session, sector, lap-delta and graph state are then
 * refreshed across all sessions, and the session's settings are saved back.
 */
namespace CircuitToolsV3.Implementations.Classes;

using Extensions;
using Implementations.Enums;
using Implementations.Messages;
using Implementations.Models;
using Interfaces.Classes;
using Interfaces.Models;
using Interfaces.Services;
using Interfaces.ViewModels;
using Properties;
using Melmevo.DataSource;
using System.Collections.ObjectModel;

/// <summary>
/// Works with the shared sessions model, graph view model and general settings, so each load
/// changes state that every later load and the views see.
/// </summary>
public class SessionFromVboSync(ISessionService iSessionService, ILapService iLapService,
    IVideoService iVideoService,
    IGraphService iGraphService, IFileService iFileService,
    ISettingsService iSettingsService, IDataService iDataService,
    ISessionsModel iSessionsModel, IGraphViewModel iGraphViewModel,
    IGeneralSettingsModel iGeneralSettingsModel)
    : ISessionFromVboSync
{
    /// <summary>
    /// Each file advances the splash progress by this many steps, so the total for N files is 8 *
    /// N.
    /// </summary>
    private const int StepsPerFile = 8;

    /// <summary>
    /// Files are loaded one at a time, and each awaited load finishes before the next starts.
    /// Failures are added to the message's own FailureMessages list instead of being thrown.
    /// </summary>
    public async Task AddSessions(FileOpenRequestMessage loadVboMessage)
    {
        // Sectors, splits, gate width and graph mode are reset only when no session is loaded yet.
        // Adding files to an existing set keeps those values.
        if (iSessionsModel.SessionModels.Count == 0)
        {
            iSessionsModel.Sectors = [];
            Global.Instance.Splits = new ObservableCollection<SplitPoint>();
            Global.Instance.GateWidthMetres = (DistanceMetres)iGeneralSettingsModel.GateWidthMetres;
            iGraphViewModel.GraphMode = iGeneralSettingsModel.GraphMode;
        }

        // Null and empty names are dropped. If none remain, nothing is shown on the splash and the
        // method returns after any reset above.
        var filenames = loadVboMessage.Value.Where(e => !string.IsNullOrEmpty(e)).ToArray();
        if (filenames.Length == 0)
        {
            return;
        }

        // The "file X of Y" prefix appears only when more than one file is loaded. The splash
        // maximum is set to StepsPerFile times the file count, for example 24 for three files.
        IServiceHelper.Send(ProgressStartMessage.Create(
            (filenames.Length > 1 ? string.Format(Resources.FileXOfY, 1, filenames.Length) : string.Empty) + Resources.LoadingSession, StepsPerFile *
                                                                                                                                          filenames
                                                                                                                                              .Length));

        // The finally block resets the splash even if a load throws, so the progress display never
        // stays open.
        try
        {
            for (var fileNumber = 0; fileNumber < filenames.Length; fileNumber++)
            {
                var result = await LoadSession(filenames[fileNumber], fileNumber, filenames.Length);
                // Only results whose Nature is not None are collected. A clean load adds nothing
                // to the list.
                if (result.Nature != FailureType.None)
                {
                    loadVboMessage.FailureMessages.Add(result);
                }
            }
        }
        finally
        {
            IServiceHelper.Send(PlainSignalMessage.Create());
        }
    }

    /// <summary>
    /// Returns a failure message for the file. Its Nature is None unless some step reports a
    /// problem. Any exception is caught and turned into a LoadFailed message.
    /// </summary>
    private async Task<IFailureMessage> LoadSession(string filename, int fileNumber = 0, int numberOfFiles = 1)
    {
        // The mode in force before the load; laps mode is used while loading.
        var savedSessionMode = iGeneralSettingsModel.SessionMode;
        try
        {
            var fileNumberStr = (numberOfFiles > 1 ? string.Format(Resources.FileXOfY, fileNumber + 1, numberOfFiles) : string.Empty);
            // Progress steps for this file run from baseStep + 1 to baseStep + 8. For the second
            // file (fileNumber 1) they are 9 to 16.
            var baseStep = StepsPerFile * fileNumber;

            // A file whose name matches a loaded session is skipped before any state is changed. A
            // newly resolved failure message is returned.
            if (iSessionsModel.SessionModels.Any(s => s.Key == filename))
            {
                return IServiceHelper.GetService<IFailureMessage>();
            }

            // Hold off generating maths channels until graph setup is complete.
            iGeneralSettingsModel.SuppressMathsChannelGeneration = true;
            // Laps mode is forced for the rest of the load. The mode saved at the start is sent back
            // when the load fails or the session is incompatible, and after a load that found laps.
            IServiceHelper.Send(SessionModeChangedMessage.Create(SessionMode.Laps));

            // Step 1
            IServiceHelper.Send(ProgressUpdateMessage.Create(fileNumberStr + Resources.LoadingVbo, baseStep + 1));

            var data = iDataService.Get(filename, out var failureMessage);
            if (failureMessage.Nature != FailureType.None)
            {
                IServiceHelper.Send(SessionModeChangedMessage.Create(savedSessionMode));
                return failureMessage;
            }

            // Step 2
            IServiceHelper.Send(ProgressUpdateMessage.Create(fileNumberStr + Resources.ParsingVbo, baseStep + 2));

            var (sessionModel, circuitModels) = iSessionService.CreateSessionModel(data);

            // When no circuit is recognised, a single "not recognised" circuit is added so the
            // compatibility check still gets a non-empty list.
            if (circuitModels.Count == 0)
            {
                var p = new CircuitModel();
                p.SetCircuit(Resources.NotRecognized, int.MinValue, null, null, null, null, null);
                circuitModels.Add(p);
            }

            if (circuitModels.Count != 0)
            {
                // Step 3
                IServiceHelper.Send(ProgressUpdateMessage.Create(fileNumberStr + Resources.CheckingForSessionSettings, baseStep + 3));

                // The check fills failureMessage when it fails. The loaded mode is restored before
                // that message is returned.
                if (!iSessionService.SessionCompatibleWithExisting(sessionModel.DisplayName, circuitModels, out failureMessage))
                {
                    IServiceHelper.Send(SessionModeChangedMessage.Create(savedSessionMode));
                    return failureMessage;
                }

                // Circuits without original splits are removed after the check, so only circuits
                // that can supply a start line reach the shared list and the fallback below.
                circuitModels.RemoveAll(x => x.OriginalSplits.Count == 0);
                // All of the Circuits are compatible, so can add to the initial collection.
            }

            // Only the first accepted file sets the shared circuit list. Later files keep the list
            // that is already there.
            if (iSessionsModel.CircuitModels.Count == 0)
            {
                iSessionsModel.CircuitModels = circuitModels;
            }

            // Need to reset the settings to the defaults for this session
            iFileService.LoadSettings();
            // Settings are read from file first, then applied to this session, so SelectCircuit
            // below sees this session's stored circuit choice.
            iSettingsService.SettingsToSession(sessionModel);

            // Now set the circuit from the settings
            sessionModel.SelectCircuit(iSessionsModel);

            // When loading a custom fast lap, the data is initially fast laps, but it really needs to be custom laps

            if (iSessionsModel.StartFinish != null)
            {
                var circuitService = IServiceHelper.GetService<ICircuitService>();
                // When a start/finish is already set, custom lap data is computed from it, using
                // the separate Finish if one is set.
                sessionModel.CustomLapData = circuitService.GetLapData(data, iSessionsModel.StartFinish, iSessionsModel.Finish);
            }

            var circuitModel = iSessionsModel.CurrentCircuit;
            if (circuitModel != null)
            {
                // Uses the first comment line containing "LOG". For example, "LOG : abc" becomes
                // "abc" after the colon. A line without a colon is kept whole, because IndexOf
                // returns -1 and the slice then starts at 0.
                var log = data.Details.Comments.Lines.FirstOrDefault(l => l.Contains("LOG"));
                if (!string.IsNullOrEmpty(log))
                {
                    log = log[(log.IndexOf(':') + 1)..].Trim();
                }
                else
                {
                    // When there is no LOG line, the known VBox type name is used. For an unknown
                    // type, the first comment line is used instead.
                    log = data.Details.VBoxType == VBoxType.Unknown ? data.Details.Comments.Lines.FirstOrDefault() : data.Details.VBoxType.ToString();
                }
                if (string.IsNullOrEmpty(log))
                {
                    log = "Unknown";
                }
                IServiceHelper.Send(CircuitVboxTypeMessage.Create(circuitModel.Name, log));
            }

            // Step 4
            IServiceHelper.Send(
                ProgressUpdateMessage.Create(fileNumberStr + Resources.GeneratingLaps, baseStep + 4));

            // The noValidGps result decides, below, whether the fallback runs and which failure
            // type is reported.
            iLapService.CreateLaps(sessionModel, data, out var _, out var noValidGps, true);

            // If no custom laps but the start / finish doesn't fit any of the configured circuits, try other circuits' S/F.
            if (sessionModel.LapModels.Count == 0 && sessionModel.FileStartFinish != null && !noValidGps)
            {
                sessionModel.FileStartFinish = null;
                var probeService = IServiceHelper.GetService<ICircuitService>();
                ICircuitModel? matchedCircuit = null;
                // The first circuit whose first split gives at least one lap is chosen. Order
                // follows the circuit list.
                foreach (var candidate in circuitModels.Where(c => c.OriginalSplits.Count > 0))
                {
                    var start = candidate.OriginalSplits.FirstOrDefault();
                    if (start == null)
                    {
                        continue;
                    }
                    var finish = candidate.OriginalSplits.FirstOrDefault(x => x.Type is SplitType.Finish);
                    if (probeService.GetLapData(data, start, finish).LapCount > 0)
                    {
                        matchedCircuit = candidate;
                        break;
                    }
                }

                if (matchedCircuit != null)
                {
                    var start = matchedCircuit.OriginalSplits.FirstOrDefault();
                    var finish = matchedCircuit.OriginalSplits.FirstOrDefault(x => x.Type is SplitType.Finish);
                    // The matched split becomes the shared start/finish and this circuit alone is
                    // marked selected. Laps are then rebuilt from the custom lap data.
                    iSessionsModel.StartFinish = start;
                    iSessionsModel.Finish = finish;
                    sessionModel.CustomLapData = probeService.GetLapData(data, start!, finish);
                    foreach (var c in circuitModels)
                    {
                        c.IsSelected = c == matchedCircuit;
                    }

                    iLapService.CreateLaps(sessionModel, data, out _, out noValidGps, false);
                    failureMessage = IServiceHelper.GetService<IFailureMessage>();
                    // A FileStartFinishNoLaps failure is reported so the user learns another
                    // circuit's line was used, but the session is still added.
                    failureMessage.Populate(sessionModel.DisplayName, matchedCircuit.Name, FailureType.FileStartFinishNoLaps);
                }
                else
                {
                    // With no match, the shared start/finish is cleared and laps are built again
                    // without it.
                    iSessionsModel.StartFinish = null;
                    iSessionsModel.Finish = null;
                    iLapService.CreateLaps(sessionModel, data, out _, out noValidGps, true);
                }
            }

            IServiceHelper.Send(ProgressUpdateMessage.Create(fileNumberStr + Resources.InspectingVideo, baseStep + 5));

            iVideoService.ObtainVideoInformation(sessionModel);

            var sessionKey = sessionModel.Key;
            // Video file names are gathered from all laps without duplicates. When there are no
            // laps, they come from the whole-session model instead.
            var videoFilenames = sessionModel.LapModels.SelectMany(l => l.VideoFilenames).Distinct().ToArray();
            if (videoFilenames.Length == 0)
            {
                // If there are no laps, then add the video filenames from the whole session.
                videoFilenames = sessionModel.WholeSessionModel.VideoFilenames.Distinct().ToArray();
            }

            IServiceHelper.Send(PathAndFilesMessage.Create(sessionKey, videoFilenames));

            IServiceHelper.Send(ProgressUpdateMessage.Create(fileNumberStr + Resources.GeneratingWholeSession, baseStep + 6));

            // The whole-session lap model is created here only when laps exist.
            if (sessionModel.LapModels.Any())
            {
                iLapService.CreateWholeSessionLapModel(sessionModel, data, out _);
            }

            // The session is added even when it has no laps. Any failure set below is reported
            // alongside a loaded session.
            iSessionService.AddSessionModel(sessionModel);

            var sessionViewModel = iSessionService.AddSessionViewModel(sessionModel);

            // Make sure All appears in session mode list when we load data
            // If there are no laps and the whole session model has been created
            if (!sessionModel.LapModels.Any() && sessionModel.WholeSessionModel != null)
            {
                iGeneralSettingsModel.SessionMode = SessionMode.All;
                IServiceHelper.Send(SessionModeChangedMessage.Create(SessionMode.All));

                // After adding a new session, check whether there are any lap models in any of
                // the session models. If not, then clear the start finish details.
                if (!iSessionsModel.SessionModels.Any(s => s.LapModels.Count > 0))
                {
                    iSessionsModel.StartFinish = null;
                    iSessionsModel.Finish = null;
                }

                failureMessage = IServiceHelper.GetService<IFailureMessage>();

                // Missing GPS takes priority over an unrecognised circuit as the reported reason.
                if (noValidGps)
                {
                    // This should set the failure message to "No valid GPS signal"
                    failureMessage.Populate(sessionModel.Key, FailureType.NoValidGpsData);
                }
                else
                {
                    failureMessage.Populate(sessionModel.Key, FailureType.CircuitNotRecognised);
                }
            }

            iSessionService.SelectFastestLap(sessionViewModel);

            IServiceHelper.Send(ProgressUpdateMessage.Create(fileNumberStr + Resources.UpdatingLaps, baseStep + 7));

            // The reference lap is cleared before sectors and lap deltas are recomputed across all
            // sessions, not just this one.
            iSessionService.SetReferenceLap(null);

            IServiceHelper.GetService<ISectorGenerator>().ForAllSessions();
            iSessionService.UpdateLapDeltasForSessionView();

            var aspectRatioValues = iSessionsModel.SessionModels.SelectMany(s => (s.VideoFileInfo ?? []).Select(v => v.Ratio)).ToList();
            if (aspectRatioValues.Count != 0)
            {
                // Uses the widest aspect ratio of all loaded sessions. For example, 1.33 and 1.78
                // give 1.78.
                iVideoService.SetAspectRatio(aspectRatioValues.Max());
            }

            IServiceHelper.Send(ProgressUpdateMessage.Create(fileNumberStr + Resources.UpdatingGraph, baseStep + 8));

            // Order matters here: the available channels must exist before saved selections are
            // applied, and defaults are chosen last.
            iGraphService.SetAvailableChannels();
            // Apply any saved per-circuit channel selection / order before computing default selection.
            iGraphService.ApplyChannelSelectionFromSettings();
            iGraphService.SelectDefaultGraphChannels();

            // Finished graph setup; allow maths channels to generate.
            iGeneralSettingsModel.SuppressMathsChannelGeneration = false;
            iGraphService.UpdateGraphChannelSelectionState();

            if (IServiceHelper.GetService<IGeneralSettingsModel>().AutogenerateIdealLap)
            {
                if (sessionModel.LapModels.Any())
                {
                    // The session's position in the shared list is passed when the ideal lap video
                    // is created.
                    int? sessionModelIndex = iSessionsModel.SessionModels.IndexOf(sessionModel);
                    iVideoService.CreateIdealLapVideo(sessionModelIndex);

                    iVideoService.CreateIdealLapVideo(null);
                }
            }

            // Now save those settings back to the recently added Session.
            // The saving to file needs to occur once only, for efficiency's sake.
            iSettingsService.SessionToSettings(sessionModel);
            iFileService.SaveSettings();

            // If session contains only one (null whole session) "empty" session and no S/F location then switch to All mode
            if (iSessionsModel?.SessionModels is List<ISessionModel> smSessions && smSessions.Count == 1 && smSessions[0] is ISessionModel session &&
                session.LapModels is List<ILapModel> laps && laps.Count == 0 && iSessionsModel.StartFinish == null && failureMessage.Nature == FailureType.None)
            {
                iGeneralSettingsModel.SessionMode = SessionMode.All;
                IServiceHelper.Send(SessionModeChangedMessage.Create(SessionMode.All));

                failureMessage = IServiceHelper.GetService<IFailureMessage>();
                failureMessage.Populate(sessionModel.Key, FailureType.CircuitNotRecognised);
                return failureMessage;
            }

            if (sessionModel.LapModels.Any())
            {
                IServiceHelper.Send(SessionModeChangedMessage.Create(savedSessionMode));
            }

            return failureMessage;
        }
        catch (Exception ex)
        {
            // The loaded mode is restored and the exception detail goes on the message, so the
            // caller collects the file as failed.
            IServiceHelper.Send(SessionModeChangedMessage.Create(savedSessionMode));
            var errorMessage = ex.GetBaseException().Message;
            var stackTrace = ex.GetBaseException().StackTrace ?? string.Empty;
            var failure = IServiceHelper.GetService<IFailureMessage>();
            failure.Populate(filename, errorMessage, stackTrace, FailureType.LoadFailed);
            return failure;
        }
        finally
        {
            // Runs on every exit, including early returns and exceptions, so maths channel
            // generation is never left suppressed.
            iGeneralSettingsModel.SuppressMathsChannelGeneration = false;
        }
    }
}
