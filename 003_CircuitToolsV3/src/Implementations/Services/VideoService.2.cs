/*
 * Coordinates the synchronised video players shown alongside lap data. It creates a player view
 * model per lap, whole session or ideal lap, maps each lap's telemetry combined time onto a
 * sequence of video files, and seeks, steps, plays and pauses the players together. Requests
 * arrive mostly as messenger messages once Initialize has registered the service. State changes
 * flow through HandleChangePlayerState, which drives every player, starts or stops a playback
 * timer and then broadcasts PlayerStateChangedMessage2 for the stop and pause button logic. While
 * playing, the timer advances the controlling player's combined time and pushes the cursor to the
 * graph and map, and seeking or pausing the controlling player re-aligns the other players. Ideal
 * lap videos are generated on one background worker fed by a lock-protected queue of session
 * indices, and all paths share state through the injected video view model's Players,
 * ControllingPlayer and timing fields.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using Microsoft.WindowsAPICodePack.Shell;
using Microsoft.WindowsAPICodePack.Shell.PropertySystem;
using Melmevo.Core;
using Melmevo.DataSource;
using Melmevo.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace CircuitToolsV3.Implementations.Services;

/// <summary>
/// Each IRecipient interface pairs with one Receive overload below, which becomes the handler for
/// that message type once Initialize has registered the instance.
/// </summary>
public class VideoService : ServiceBase, IVideoService, IInitializeService, IRecipient<PlayerStateChangedMessage>, IRecipient<PlayerStateChangedMessage2>, IRecipient<UnitSignalMessage>, IRecipient<PlaybackRateChangedMessage>, IRecipient<IncrementOrDecrementMessage>, IRecipient<SynchTimeChangedMessage>, IRecipient<StateToggledMessage>, IRecipient<SettingsValuesMessage>
{
    /// <summary>
    /// Dependencies supplied through the constructor; the video view model holds the player
    /// collection and playback state that every method here reads and changes, while other services
    /// are resolved on demand through IServiceHelper or Ioc.
    /// </summary>
    private readonly IGeneralSettingsModel iGeneralSettingsModel;
    private readonly IGraphService iGraphService;
    private readonly IMapService iMapService;
    private readonly ISessionsModel iSessionsModel;
    private readonly IVideoViewModel iVideoViewModel;

    /// <summary>
    /// Queue data structure that contains the list of session indices from which to construct ideal lap videos.
    /// </summary>
    private readonly Queue<int?> generationQueue;

    /// <summary>
    /// Flag to indicate if the task is currently running.
    /// </summary>
    private bool taskRunning;

    /// <summary>
    /// Lock to ensure thread safety when triggering generation of ideal lap videos.
    /// </summary>
    private readonly object taskLockObject;

    /// <summary>
    /// This lock and flag pair is used only by the visibility toggle handler. A toggle arriving
    /// while another is still adding or removing players is dropped rather than run at the same
    /// time.
    /// </summary>
    private readonly object showHideVideoLock;
    private bool processingShowHideVideo;

    #region Constructor(s)


    /// <summary>
    /// Stores the injected models and services and creates the generation queue and both lock
    /// objects; no messages are received until Initialize is called.
    /// </summary>
    public VideoService(IGeneralSettingsModel iGeneralSettingsModel, IGraphService iGraphService, IMapService iMapService, ISessionsModel iSessionsModel, IVideoViewModel iVideoViewModel)
    {
        this.iGeneralSettingsModel = iGeneralSettingsModel;
        this.iGraphService = iGraphService;
        this.iMapService = iMapService;
        this.iSessionsModel = iSessionsModel;
        this.iVideoViewModel = iVideoViewModel;
        
        generationQueue = new Queue<int?>();
        taskLockObject = new object();
        showHideVideoLock = new object();
    }
    #endregion


    #region Public Methods

    /// <summary>
    /// Performs the initialization required for this service.
    /// </summary>
    public void Initialize()
    {
        // RegisterAll subscribes this instance for every IRecipient interface it implements, so
        // each Receive overload only starts receiving messages after this call.
        Messenger.RegisterAll(this);
    }

    /// <summary>
    /// Changes the playback rate of the video player.
    /// </summary>
    /// <param name="message"></param>
    public void Receive(IncrementOrDecrementMessage message) => ChangePlaybackRate(message.Value);

    /// <summary>
    /// Sets the playback rate of the video player.
    /// </summary>
    /// <param name="message"></param>
    public void Receive(PlaybackRateChangedMessage message) => SetPlaybackRate(message.Value);

    /// <summary>
    /// Steps each video player forward by a single frame.
    /// </summary>
    /// <param name="message"></param>
    public void Receive(UnitSignalMessage message)
    {
        // If already playing, then ignore.
        if (iVideoViewModel.IsPlaying)
        {
            // Frame stepping only applies while paused, since a playing player moves on its own.
            return;
        }

        // Both times come from the controlling player and are null when there is none; a
        // comparison involving null in the check below evaluates to false, so stepping still
        // proceeds without a controlling player.
        long? time = iVideoViewModel.ControllingPlayer?.CombinedCurrentTimeMilliseconds;
        long? durationTime = iVideoViewModel.ControllingPlayer?.CombinedEndTimeMilliseconds;

        // If end of duration reached, then ignore.
        if (time >= durationTime && time is not null && durationTime is not null)
        {
            return;
        }


        // ToList takes a snapshot so the loop is unaffected if Players changes during stepping;
        // players whose media engine has not been created yet are skipped.
        foreach (var videoPlayer in iVideoViewModel.Players.ToList())
        {
            if (videoPlayer.MediaPlayer is null)
            {
                continue;
            }

            // Move to the next frame on the UI thread.
            Application.Current.Dispatcher.Invoke(async () => await videoPlayer.MediaPlayer.NextFrameAsync());
        }

        // Sent after every player has been asked to step. Invoke returns as soon as the async
        // lambda reaches its first incomplete await, so the frame steps may still be in progress
        // when this signal goes out.
        Messenger.Send<BareSignalMessage>(BareSignalMessage.Create());
    }

    /// <summary>
    /// Updates the display text of each player matching the given keys.
    /// </summary>
    /// <param name="message"></param>
    public void Receive(SettingsValuesMessage message)
    {
        // The message carries key and label pairs plus a flag; when the flag is false each matched
        // player falls back to its DisplayName instead of the supplied label.
        var (displayLabels, showDisplayLabels) = message.Value;

        foreach (var (key, displayLabel) in displayLabels)
        {
            // Keys with no matching player are ignored, matching is exact, and the text update
            // call is not awaited.
            var player = iVideoViewModel.Players.FirstOrDefault(p => string.Equals(p.Key, key));
            if (player is not null)
            {
                player.MediaPlayer?.SetDisplayTextAsync(showDisplayLabels ? displayLabel : player.DisplayName);
            }
        }
    }

    /// <summary>
    /// Toggles video visibility.
    /// </summary>
    /// <param name="message"></param>
    public void Receive(StateToggledMessage message)
    {
        // Unlocked fast check, repeated inside the lock below so that only one caller can set the
        // flag; a second toggle arriving meanwhile simply returns and is not queued for later.
        if (processingShowHideVideo)
        {
            return;
        }

        lock (showHideVideoLock)
        {
            if (processingShowHideVideo)
            {
                return;
            }

            processingShowHideVideo = true;
        }

        // True shows videos by adding players; false hides them by destroying and removing every
        // player.
        bool value = message.Value;

        try
        {
            // Add players for the relevant laps.
            if (value)
            {
                // In All session mode one player per whole session is added. Otherwise players are
                // added for the selected laps and then the selected ideal laps, and AddPlayer
                // returns the existing player for any key that already has one.
                var sessionService = IServiceHelper.GetService<ISessionService>();
                if (iGeneralSettingsModel.SessionMode == SessionMode.All)
                    AddAllPlayers(sessionService);
                else
                {
                    // Get selected laps only.
                    var (iLapModels, iLapViewModels) = sessionService.GetAllSelectedLapModelsAndLapViewModels();
                    var (iIdealLapModels, iIdealLapViewModels) = sessionService.GetAllSelectedIdealLapModelsAndIdealLapViewModels();
                    AddPlayers(iLapModels, iLapViewModels, sessionService);
                    AddPlayers(iIdealLapModels, iIdealLapViewModels, sessionService);
                }
            }
            else
            {
                // Hide all video players.
                RemoveAllPlayers();
            }
        }
        finally
        {
            // Cleared in finally so that an exception while adding or removing players does not
            // leave later toggles permanently ignored; the exception itself still propagates to
            // the sender.
            lock (showHideVideoLock)
            {
                processingShowHideVideo = false;
            }
        }
    }

    /// <summary>
    /// Synchronises compare laps to reference lap based on mapping.
    /// </summary>
    /// <param name="message"></param>
    public void Receive(SynchTimeChangedMessage message) => SynchCompareLapVideosToReferenceLap();

    /// <summary>
    /// Handles player instance state changes.
    /// </summary>
    /// <param name="message"></param>
    public async void Receive(PlayerStateChangedMessage message)
    {
        // This handler is async void, so any exception from the state change is caught and logged
        // here because it cannot reach the caller.
        try
        {
            // Ignore if every player is already in the requested state.
            if (iVideoViewModel.Players.All(x => x.State == message.Value))
            {
                return;
            }

            // Reached only when some player differs from the requested state; with no players at
            // all All is true and the handler returns before this call.
            await HandleChangePlayerState(message);
        }
        catch (Exception ex)
        {
            RLLogger.GetLogger().LogException(ex);
        }
    }

    /// <summary>
    /// Obtains video information from the specified session model and updates the iVideo info information
    /// </summary>
    /// <param name="iSessionModel"></param>
    public void ObtainVideoInformation(ISessionModel iSessionModel)
    {
        // Only the first lap's filename list is read when the session has laps; otherwise the
        // whole-session model supplies it and is required to be non-null.
        List<string> videoFilenamesToProcess = (iSessionModel.LapModels.Count > 0) ?
            iSessionModel.LapModels.First().VideoFilenames :
            iSessionModel.WholeSessionModel!.VideoFilenames;

        // One info entry is produced per filename in the same order, so VideoFileInfo indices line
        // up with the file indices players use; missing files yield IVideoFileInfo.Empty().
        var videoInfo = videoFilenamesToProcess
            .Select(GetVideoInfo)
            .ToList();

        iSessionModel.VideoFileInfo = videoInfo;
    }

    /// <summary>
    /// Only stores the value on the video view model; no player is updated here.
    /// </summary>
    public void SetAspectRatio(double aspectRatio) => iVideoViewModel.AspectRatio = aspectRatio;

    /// <summary>
    /// Adds a new player for the specified lap model.
    /// </summary>
    /// <param name="iLapModel"></param>
    /// <param name="iLapViewModel"></param>
    /// <returns></returns>
    public IVideoPlayerViewModel? AddPlayer(ILapModel iLapModel, ILapViewModel iLapViewModel, List<double> aviTimes, long newCurrentCombinedTimeMilliseconds = 0)
    {
        // A new view model is resolved before any checks; if a player with the same key already
        // exists, that player is returned instead and this instance is not used.
        var playerViewModel = Ioc.Default.GetService<IVideoPlayerViewModel>();

        if (playerViewModel is null)
        {
            return null;
        }

        // Keys ending in the Ideal or Multi tokens may have no AVI start times and still get a
        // player; any other lap without AVI times gets none and null is returned.
        bool isIdeal = iLapViewModel.Key.EndsWithToken("|Ideal", StringComparison.InvariantCultureIgnoreCase);
        bool isMulti = iLapViewModel.Key.EndsWithToken("|Multi", StringComparison.InvariantCultureIgnoreCase);
        if (!isIdeal && !isMulti && aviTimes.Count < 1)
        {
            return null;
        }

        // Do not add another player if one exists with the same key.
        var existingPlayer = iVideoViewModel.Players.FirstOrDefault(p => string.Equals(p.Key, iLapViewModel.Key));
        if (existingPlayer is not null)
        {
            return existingPlayer;
        }

        // Key, colour and both display strings come from the lap view model; DisplayText can later
        // be replaced by a label through SettingsValuesMessage.
        playerViewModel.Key = iLapViewModel.Key;
        playerViewModel.Colour = new SolidColorBrush(iLapViewModel.DisplayColour);
        playerViewModel.DisplayText = playerViewModel.DisplayName = iLapViewModel.DisplayName;

        // Obtain starting and ending values for the lap model.
        if (iLapModel.SampleModels.Count == 0)
        {
            // Start and end positions are read from the first and last samples, so a lap without
            // samples cannot be placed on the video timeline and no player is created.
            RLLogger.GetLogger().LogMessage($"Lap has no sample data: LapId={iLapModel.LapNumber}");
            return null;
        }

        var samples = new[] { iLapModel.SampleModels[0], iLapModel.SampleModels[^1] };
        // StartFile and EndFile are the file numbers recorded in the AVIFileFrame channel of the
        // first and last samples.
        playerViewModel.StartFile = (int)samples[0].GetChannelValue(VBoxChannel.AVIFileFrame);
        var startTimeValue = samples[0].GetChannelValue(VBoxChannel.CombinedTime);
        // The start time is clamped to zero or more. A value at or below long.MinValue is kept as
        // long.MinValue, which is the marker tested below for a lap with no video timing.
        playerViewModel.StartTimeMilliseconds = startTimeValue <= long.MinValue ? long.MinValue : (long)Math.Max(startTimeValue, 0);
        playerViewModel.EndFile = (int)samples[^1].GetChannelValue(VBoxChannel.AVIFileFrame);
        // In Single mode the end is the last sample's combined time. Otherwise it is the lap
        // duration in milliseconds, so 92.5 seconds gives 92500. When the start is undefined, the
        // nested assignment stores long.MinValue instead.
        playerViewModel.EndTimeMilliseconds = (iGeneralSettingsModel.SessionMode == SessionMode.Single) ?
            (long)samples[^1].GetChannelValue(VBoxChannel.CombinedTime) :
            playerViewModel.StartTimeMilliseconds != long.MinValue ? Convert.ToInt64(iLapModel.Duration * 1000) : playerViewModel.EndTimeMilliseconds = long.MinValue;

        // If all of the durations are undefined/initial values (i.e. 0) then assume that the lap
        // contains a whole video - so generate the expected durations and file.
        if (playerViewModel is not null && playerViewModel.StartFile == int.MinValue && playerViewModel.EndFile == int.MinValue && playerViewModel.StartTimeMilliseconds == long.MinValue && playerViewModel.EndTimeMilliseconds == long.MinValue)
        {
            // All four values carry the undefined marker here, so the lap is laid out as one file
            // from zero to its duration, with AVI start times -1 and 0 and combined file ends 0
            // and the duration.
            playerViewModel.StartFile = 1;
            playerViewModel.EndFile = 1;
            playerViewModel.StartTimeMilliseconds = 0;
            playerViewModel.EndTimeMilliseconds = Convert.ToInt64(iLapModel.Duration * 1000);
            playerViewModel.AviStartTimesMilliseconds = new() { -1, 0 };
            playerViewModel.CombinedAviEndTimesMilliseconds = new() { 0, playerViewModel.EndTimeMilliseconds };
        }
        else
        {
            // Dynamically generate AVI durations and start times from AVI durations in session info list.
            playerViewModel.AviStartTimesMilliseconds = aviTimes.ToList();
            var (iSessionModel, iLapModelFound) = IServiceHelper.GetService<ISessionService>().GetSessionModelAndLapModelMatchingKey(playerViewModel.Key);

            // The lap is looked up again by key to reach its session, whose VideoFileInfo list
            // supplies the file durations used below; without either, no player is created.
            if (iSessionModel is null || iLapModelFound is null)
            {
                return null;
            }

            // Determine best video filename to use if ideal or multicircle.
            if (isIdeal || isMulti)
            {
                // If the lap still points at the placeholder path and the generated video exists
                // on disk, the lap's first filename, the session's first file info and the
                // player's file indices are all switched to that single real file.
                var actualVideoFilename = GetExpectedVideoFilename(iSessionModel, isIdeal);
                if (iLapModel.VideoFilenames[0] == ChannelNameResolver.IdealPlaceholderPath && File.Exists(actualVideoFilename))
                {
                    iLapModel.VideoFilenames[0] = actualVideoFilename;
                    iSessionModel.VideoFileInfo[0] = GetVideoInfo(actualVideoFilename);
                    playerViewModel.StartFile = 0;
                    playerViewModel.CurrentFile = 0;
                    playerViewModel.EndFile = 0;
                }
            }

            // Builds each file's end on the combined timeline as a running total of file duration
            // plus AVI start time: durations 60000 and 45000 with AVI times 0 and 200 give ends
            // 60000 and 105200. The loop runs once per AVI time, so VideoFileInfo needs at least
            // that many entries.
            double combinedTimeInMs = 0;
            for (int i = 0; i < playerViewModel.AviStartTimesMilliseconds.Count; i++)
            {
                combinedTimeInMs += iSessionModel.VideoFileInfo[i].Duration;
                combinedTimeInMs += playerViewModel.AviStartTimesMilliseconds[i];
                playerViewModel.CombinedAviEndTimesMilliseconds.Add(combinedTimeInMs);
            }

        }

        // Whole-session players span the combined timeline from zero to the end of their last
        // file.
        if (playerViewModel.Key.EndsWithToken("|All", StringComparison.InvariantCultureIgnoreCase))
        {
            playerViewModel.CombinedStartTimeMilliseconds = 0;
            playerViewModel.CombinedEndTimeMilliseconds = (long)playerViewModel.CombinedAviEndTimesMilliseconds[playerViewModel.EndFile];
            playerViewModel.CombinedCurrentTimeMilliseconds = (newCurrentCombinedTimeMilliseconds > 0) ? newCurrentCombinedTimeMilliseconds : playerViewModel.CombinedStartTimeMilliseconds;
        }
        else
        {
            // A lap starts at the end of the file before StartFile, plus StartFile's AVI start
            // time, plus the start time inside that file. With ends 60000 and 105200, AVI times 0
            // and 200, StartFile 1 and start time 3000, this gives 60000 + 200 + 3000 = 63200. The
            // end uses EndFile the same way.
            playerViewModel.CombinedStartTimeMilliseconds = (playerViewModel.StartFile > 0 ? (long)playerViewModel.CombinedAviEndTimesMilliseconds[Math.Max(0, playerViewModel.StartFile - 1)] : 0) + (long)playerViewModel.AviStartTimesMilliseconds[playerViewModel.StartFile] + playerViewModel.StartTimeMilliseconds;
            playerViewModel.CombinedEndTimeMilliseconds = (playerViewModel.EndFile > 0 ? (long)playerViewModel.CombinedAviEndTimesMilliseconds[Math.Max(0, playerViewModel.EndFile - 1)] : 0) + (long)playerViewModel.AviStartTimesMilliseconds[playerViewModel.EndFile] + playerViewModel.EndTimeMilliseconds;
            // A positive newCurrentCombinedTimeMilliseconds becomes the starting position; zero or
            // less starts at the combined start.
            playerViewModel.CombinedCurrentTimeMilliseconds = (newCurrentCombinedTimeMilliseconds > 0) ? newCurrentCombinedTimeMilliseconds : playerViewModel.CombinedStartTimeMilliseconds;

        }
        // The player is added on the UI thread and the call is not awaited, so the returned view
        // model may not be in Players yet when the caller gets it.
        InvokeOnUiThreadAsync(() => iVideoViewModel.Players.Add(playerViewModel));

        return playerViewModel;
    }

    public string GetExpectedVideoFilename(ISessionModel iSessionModel, bool isIdeal)
    {
        // Returns an empty string when no sessions are loaded.
        if (iSessionsModel.SessionModels.Count < 1)
            return string.Empty;

        // Only ideal lap names use the session index; multi laps or a null session pass null to
        // the naming helpers.
        int? iSessionIndex = isIdeal && iSessionModel != null ? iSessionsModel.SessionModels.IndexOf(iSessionModel) : null;
        var postfix = IVideoGenerationService.GetFileTitles(iSessionIndex, iSessionsModel);
        // The expected video sits in the directory part of the session key. The circuit name comes
        // from the selected circuit, or an empty string when none is selected, and the sector
        // settings also feed into the path.
        string destinationDirectoryPath = (Path.GetDirectoryName(iSessionModel?.Key) ?? string.Empty);
        var circuitName = IVideoGenerationService.SanitiseCircuitName(iSessionsModel.CircuitModels.FirstOrDefault(c => c.IsSelected)?.Name ?? string.Empty);
        var additionalText = IVideoGenerationService.GetAdditionalText(iSessionsModel, iSessionIndex);
        var videoPath = IVideoGenerationService.GetDestinationVideoPath(destinationDirectoryPath, postfix, circuitName, iGeneralSettingsModel.SectorGenerationMode, iGeneralSettingsModel.NumberOfSectors, additionalText);

        return videoPath;
    }

    /// <summary>
    /// Removes any player models matching the specified session key.
    /// </summary>
    /// <param name="sessionKey"></param>
    public void RemoveSession(string sessionKey)
    {
        // Remove each player belonging to the session.
        foreach (var key in iVideoViewModel.Players.Where(p => p.Key.StartsWith(sessionKey + "|")).Select(p => p.Key).ToList())
        {
            // Keys are gathered with ToList before any removal because RemovePlayer changes
            // Players. The prefix includes the separator, so a session key does not match another
            // session whose key merely starts with the same text.
            RemovePlayer(key);
        }
    }

    /// <summary>
    /// Removes the players matching the specified key.
    /// </summary>
    /// <param name="key"></param>
    public void RemovePlayer(string key)
    {
        // Find each player with the same key.
        var removedPlayers = iVideoViewModel.Players.Where(p => string.Equals(key, p.Key)).ToList();
        if (removedPlayers.Count == 0)
        {
            return;
        }

        // Matching is exact and case-sensitive, and every player with the key is destroyed and
        // removed.
        foreach (var removedPlayer in removedPlayers)
        {
            RemovePlayer(removedPlayer);
        }

        // Reset lead player
        if (!iVideoViewModel.Players.Any())
        {
            // With no players left the controlling reference is cleared; otherwise it is kept even
            // if the removed player was the controlling one.
            iVideoViewModel.ControllingPlayer = null;
        }
    }

    /// <summary>
    /// Removes all video player instances.
    /// </summary>
    public void RemoveAllPlayers()
    {
        // Each player goes through the private overload, which destroys it before removal; the
        // ToList snapshot lets the collection shrink during the loop.
        iVideoViewModel.Players.ToList().ForEach(RemovePlayer);
        iVideoViewModel.ControllingPlayer = null;
    }

    /// <summary>
    /// Removes a player with the given video player view model.
    /// </summary>
    /// <param name="videoPlayerViewModel"></param>
    private void RemovePlayer(IVideoPlayerViewModel videoPlayerViewModel)
    {
        // Removing the controlling player resets the stop position used by the stop button cycle
        // in Receive(PlayerStateChangedMessage2).
        if (videoPlayerViewModel.IsControllingPlayer)
        {
            iVideoViewModel.CurrentStopPosition = 0M;
        }

        videoPlayerViewModel.Destroy();

        iVideoViewModel.Players.Remove(videoPlayerViewModel);
    }

    /// <summary>
    /// Applies the display colours of the selected laps to their matching players.
    /// </summary>
    /// <param name="selectedLaps"></param>
    public void ApplyLapColoursToPlayers(List<ILapViewModel> selectedLaps)
    {
        // Laps without a player are skipped; the lookup uses the exact key.
        foreach (var selectedLap in selectedLaps)
        {
            var player = iVideoViewModel.Players.FirstOrDefault(p => string.Equals(p.Key, selectedLap.Key));
            if (player is not null)
            {
                player.Colour = new SolidColorBrush(selectedLap.DisplayColour);
            }
        }
    }

    /// <summary>
    /// Instantiates and sets the required playback engine.
    /// </summary>
    /// <param name="iLapModel"></param>
    /// <param name="control"></param>
    /// <returns></returns>
    public async void InstantiateMediaPlayer(IVideoPlayerViewModel iVideoPlayerViewModel, ILapModel iLapModel, FrameworkElement control)
    {
        // This is async void, so the outer catch logs failures in building metadata or resolving
        // the lap view model, and each inner stage has its own catch that logs its failure.
        try
        {
            // Metadata is built first because the UI-thread step below indexes MediaFiles by the
            // chosen current file.
            iVideoPlayerViewModel.MediaFiles = GetMediaMetadata(iLapModel, iVideoPlayerViewModel);

            var sessionService = IServiceHelper.GetService<ISessionService>();
            var iLapViewModel = sessionService.GetLapViewModel(iLapModel.Key);

            await Task.Run(async () => {

                // The playback engine is created on the UI thread.
                await InvokeOnUiThreadAsync(() => {
                    try
                    {
                        // Ideal and multi laps always play from file 0; other players open the
                        // file that contains their current combined time.
                        if (iLapViewModel is not null
                            && (iLapViewModel.IsIdealLap || iLapViewModel.IsMultiLap))
                        {
                            iVideoPlayerViewModel.CurrentFile = 0;
                            iVideoPlayerViewModel.StartFile = 0;
                            iVideoPlayerViewModel.EndFile = 0;
                        }
                        else
                        {
                            iVideoPlayerViewModel.CurrentFile = GetFileIndexContainingTime(iVideoPlayerViewModel, iVideoPlayerViewModel.CombinedCurrentTimeMilliseconds);
                        }

                        var mediaMetadata = iVideoPlayerViewModel.MediaFiles[iVideoPlayerViewModel.CurrentFile];
                        // If building the engine throws, the exception is logged and the step
                        // below stops when MediaPlayer is still null.
                        iVideoPlayerViewModel.MediaPlayer = new VLCMediaPlayer(mediaMetadata, iGeneralSettingsModel.ShowLapNameOnMarquee, iVideoPlayerViewModel.DisplayText, iGeneralSettingsModel);
                    }
                    catch (Exception ex)
                    {
                        RLLogger.GetLogger().LogException(ex);
                    }
                });

                try
                {
                    var mediaPlayer = iVideoPlayerViewModel.MediaPlayer;
                    if (mediaPlayer is null)
                    {
                        return;
                    }

                    // The engine gets its hosting control before the fixed half-second delay and
                    // InitialiseAsync; MediaPlayer is read again after the delay in case it was
                    // replaced or cleared meanwhile.
                    mediaPlayer.Control = control;

                    // Initialise will prepare the player instance.
                    await Task.Delay(500);

                    mediaPlayer = iVideoPlayerViewModel.MediaPlayer;
                    if (mediaPlayer is null)
                    {
                        return;
                    }

                    await mediaPlayer.InitialiseAsync(iVideoPlayerViewModel);
                    // Sent only after InitialiseAsync completes without throwing.
                    Messenger.Send<VideoPlayerChangedMessage>(VideoPlayerChangedMessage.Create(iVideoPlayerViewModel));
                }
                catch (Exception ex)
                {
                    RLLogger.GetLogger().LogException(ex);
                }
            });

        }
        catch (Exception ex)
        {
            RLLogger.GetLogger().LogException(ex);
        }
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Retrieves the file paths for each video file associated with the lap model.
    /// </summary>
    /// <param name="iLapModel"></param>
    /// <returns></returns>
    private List<MediaMetadata> GetMediaMetadata(ILapModel iLapModel, IVideoPlayerViewModel iVideoPlayerViewModel)
    {
        // Build the metadata for each file between the start and end files of the player.
        var iSessionModel = IServiceHelper.GetService<ISessionService>().GetSessionModelAndLapModelMatchingKey(iLapModel.Key).iSessionModel;
        // The array has one slot per AVI start time, but only StartFile through EndFile are filled
        // and the rest stay null: three AVI times with StartFile 1 and EndFile 2 give null, file
        // 1, file 2. SeekPlayer and GetFileIndexContainingTime therefore allow for null entries.
        MediaMetadata[] mediaFiles = new MediaMetadata[iVideoPlayerViewModel.AviStartTimesMilliseconds.Count];

        for (var currentIndex = iVideoPlayerViewModel.StartFile; currentIndex <= iVideoPlayerViewModel.EndFile; currentIndex++)
        {
            // Without a session each file gets a new empty VideoFileInfo; the lap's VideoFilenames
            // must have an entry for every index in the range.
            IVideoFileInfo iVideoFileInfo = iSessionModel == null ? new VideoFileInfo() : iSessionModel.VideoFileInfo[currentIndex];
            mediaFiles[currentIndex] = new MediaMetadata(iLapModel.Key, iLapModel.VideoFilenames[currentIndex], iVideoFileInfo);
        }

        return mediaFiles.ToList();
    }

    /// <summary>
    /// Responsible for processing the player state change and update any relevant view model status indicators.
    /// </summary>
    /// <param name="message"></param>
    /// <returns></returns>
    public async Task HandleChangePlayerState(PlayerStateChangedMessage message)
    {
        // Re-entrancy guard: a request arriving while another state change is in progress is
        // dropped, and this includes the pause that SetControllingPlayer issues from within this
        // method.
        if (this.iVideoViewModel.IsUpdatingPlayerState)
        {
            return;
        }

        this.iVideoViewModel.IsUpdatingPlayerState = true;
        var requestedState = message.Value;
        // Set only when the controlling-player branch runs to the end. It decides whether
        // PlayerStateChangedMessage2 is broadcast in finally, so nothing is sent when there is no
        // controlling player or when players are still initialising.
        bool stateChangeCompleted = false;

        try
        {
            // Get the controlling player and ensure that it is up to date to take control states.
            if (iVideoViewModel.ControllingPlayer is not null)
            {
                var controllingVideoPlayerVm = iVideoViewModel.ControllingPlayer;
                // Refreshes the controlling flags and graph key before broadcasting; the pause
                // this call requests returns at once because IsUpdatingPlayerState is already set.
                await SetControllingPlayer(controllingVideoPlayerVm.Key);


                // Bail out early if no video players are initialised, otherwise an indefinite loop is performed waiting for them to initialise.
                if(iVideoViewModel.Players.Any(x => x.State == PlayerState.Initialising || x.State == PlayerState.AwaitingRestart))
                {
                    return;
                }

                // Force pause if end state reached.
                if (requestedState == PlayerState.Playing
                    && controllingVideoPlayerVm.CombinedCurrentTimeMilliseconds >= controllingVideoPlayerVm.CombinedEndTimeMilliseconds)
                {
                    requestedState = PlayerState.Paused;
                }

                // Broadcast the state change request to all available video player instances.
                foreach (var videoPlayerViewModel in iVideoViewModel.Players.ToList())
                {
                    // Each player handles the request in turn, awaited one at a time.
                    await videoPlayerViewModel.ManagePlayerStateChangeAsync(requestedState);
                }

                // Wait up to a second for each of the video player instances to reach the requested state.
                var requestTime = DateTime.Now;
                // Polls every 200 ms for up to one second, which allows about five checks.
                // IsInRequestedState counts an ended player as done and treats any non-playing
                // request as satisfied by Paused.
                while (DateTime.Now - requestTime < TimeSpan.FromSeconds(1) && !iVideoViewModel.Players.All(x => IsInRequestedState(x, requestedState)))
                {
                    await Task.Delay(200);
                }

                // If not all video players reached the requested state, switch to paused.
                if (!iVideoViewModel.Players.All(x => IsInRequestedState(x, requestedState)))
                {
                    // A partial start is undone by pausing every player, and Paused is then the
                    // state broadcast afterwards.
                    requestedState = PlayerState.Paused;
                    foreach (var videoPlayerViewModel in iVideoViewModel.Players.ToList())
                    {
                        await videoPlayerViewModel.ManagePlayerStateChangeAsync(requestedState);
                    }
                }

                // Playing starts the playback timer that advances the controlling player, and
                // Paused and Stopped stop it. Any other state leaves the timer and IsPlaying
                // unchanged but is still broadcast.
                switch (requestedState)
                {
                    case PlayerState.Playing:
                        {
                            StartVideoTimer();
                            iVideoViewModel.IsPlaying = true;

                            break;
                        }
                    case PlayerState.Paused:
                    case PlayerState.Stopped:
                        {
                            StopVideoTimer();
                            iVideoViewModel.IsPlaying = false;
                            break;
                        }
                }

                stateChangeCompleted = true;
            }
        }
        finally
        {
            // The guard is released before the broadcast, so a state change requested by a handler
            // of PlayerStateChangedMessage2 is not dropped by it.
            this.iVideoViewModel.IsUpdatingPlayerState = false;
            if (stateChangeCompleted)
            {
                IServiceHelper.Send<PlayerStateChangedMessage2>(PlayerStateChangedMessage2.Create(requestedState));
            }
        }
    }

    /// <summary>
    /// Sets the input controlling player based on the lap key.
    /// </summary>
    /// <param name="lapKey"></param>
    /// <returns></returns>
    public async Task SetControllingPlayer(string lapKey)
    {
        // When this is called from HandleChangePlayerState, the pause request is ignored by that
        // method's re-entrancy guard.
        await HandleChangePlayerState(PlayerStateChangedMessage.Create(PlayerState.Paused));

        // Set controlling player flag
        var videoPlayers = iVideoViewModel.Players.ToList();
        foreach (var videoPlayerViewModel in videoPlayers)
        {
            // Exact key match; every other player is marked as not controlling, so this loop flags
            // at most one player unless keys repeat.
            videoPlayerViewModel.IsControllingPlayer = string.Equals(videoPlayerViewModel.Key, lapKey);
        }

        // If controlling player is not populated, select reference lap or first player.
        if (!videoPlayers.Any(p => p.IsControllingPlayer))
        {
            // The fallback is the reference lap's player, then the first player. If that candidate
            // has no engine yet, the method returns early and ControllingPlayer and the graph key
            // keep their previous values.
            var referenceLapModel = IServiceHelper.GetService<ISessionService>().GetReferenceLapModelAndViewModel().iLapModel;
            var referenceLapKey = referenceLapModel?.Key;
            var referencedPlayerVm = videoPlayers.FirstOrDefault(p => string.Equals(p.Key, referenceLapKey)) ?? videoPlayers.FirstOrDefault();

            if (referencedPlayerVm?.MediaPlayer is null)
            {
                return;
            }

            referencedPlayerVm.IsControllingPlayer = true;
        }

        // Update controlling player reference property.
        iVideoViewModel.ControllingPlayer = videoPlayers.FirstOrDefault(p => p.IsControllingPlayer);

        // Update the graph with the controlling player key.
        var lapModel = IServiceHelper.GetService<ISessionService>().GetReferenceLapModelAndViewModel().iLapModel;
        
        // The graph is keyed to the reference lap when there is one, then to the controlling
        // player, and finally to an empty string.
        IServiceHelper.GetService<IGraphViewModel>().ControllingPlayerKey = lapModel?.Key ?? iVideoViewModel.ControllingPlayer?.Key ?? string.Empty;
    }

    public void SeekPlayer(IVideoPlayerViewModel iVideoPlayerViewModel, long timeInCombinedMilliseconds, int aviFileIndex = 0)
    {
        try
        {
            // If the player is currently playing, ignore.
            if (iVideoPlayerViewModel.State is PlayerState.Playing)
            {
                // Seeking is refused while this player is playing.
                return;
            }

            // If the aviFileIndex is specified then user requested jump to file entry.
            bool fileRequested = aviFileIndex > 0;

            // Media player may not be available yet because it is created on a different thread.
            // Abort if media player is not available yet.
            if (iVideoPlayerViewModel.MediaPlayer is null)
            {
                return;
            }

            // Ideal and multi lap players use a single file.
            if (!fileRequested)
            {
                // An index above zero means the caller chose a file; zero means it is derived from
                // the time, except for ideal and multi players, which always use file 0.
                aviFileIndex = iVideoPlayerViewModel.Key.EndsWithToken("|Ideal", StringComparison.InvariantCultureIgnoreCase)
                    || iVideoPlayerViewModel.Key.EndsWithToken("|Multi", StringComparison.InvariantCultureIgnoreCase)
                    ? 0
                    : GetFileIndexContainingTime(iVideoPlayerViewModel, timeInCombinedMilliseconds);
            }

            // Media player may not be available yet because it is created on a different thread.
            // Abort if media player is not available yet.
            if (iVideoPlayerViewModel.MediaPlayer is null)
            {
                return;
            }

            // Ensure that correct video file is loaded for specified time.
            string assumed = iVideoPlayerViewModel.MediaFiles[aviFileIndex].Path;

            // Compares the engine's loaded path with the expected file, ignoring case. When they
            // differ, the index is looked up again by exact path among the non-null entries, which
            // gives -1 if no entry matches.
            var requireFileSwap = !string.Equals(iVideoPlayerViewModel.MediaPlayer.Media?.Path ?? string.Empty, assumed, StringComparison.InvariantCultureIgnoreCase);
            if (requireFileSwap)
            {
                aviFileIndex = iVideoPlayerViewModel.MediaFiles.FindIndex(x => x is not null && string.Equals(x.Path, assumed));
            }

            // Obtain start time of the avi file.
            bool isAllMode = iVideoPlayerViewModel.Key.EndsWithToken("|All", StringComparison.InvariantCultureIgnoreCase);
            // Outside All mode the floored AVI start time of the chosen file is the offset to
            // remove; whole-session players use zero.
            long aviDurationInMilliseconds = isAllMode
                ? 0
                : Convert.ToInt64(Math.Floor(iVideoPlayerViewModel.AviStartTimesMilliseconds[aviFileIndex]));

            // Obtain the time within the video file itself.
            long timeInAviFileMilliseconds = Melmevo.Core.Maths.Compare(timeInCombinedMilliseconds, aviDurationInMilliseconds, 0.00001) is ValueIs.LessThan
                ? aviDurationInMilliseconds
                : timeInCombinedMilliseconds - (fileRequested ? 0 : aviDurationInMilliseconds);

            // Before this step the in-file time is the combined time minus that offset, unless a
            // file was requested, and never less than the offset. For later files the previous
            // file's combined end is then subtracted, and in All mode the AVI start times from
            // StartFile up to the chosen file are added back. For example, ends 60000 and 105200,
            // AVI times 0 and 200 and time 70000 give file 1, then 70000 - 200 = 69800, then 69800
            // - 60000 = 9800.
            int startFile = isAllMode ? iVideoPlayerViewModel.StartFile : 0;
            if (aviFileIndex > startFile)
            {
                timeInAviFileMilliseconds -= (long)iVideoPlayerViewModel.CombinedAviEndTimesMilliseconds[aviFileIndex - 1];
                if (isAllMode)
                {
                    for(int i = iVideoPlayerViewModel.StartFile; i < aviFileIndex; i++)
                    {
                        timeInAviFileMilliseconds += (long)iVideoPlayerViewModel.AviStartTimesMilliseconds[i];
                    }

                    timeInAviFileMilliseconds += (long)iVideoPlayerViewModel.AviStartTimesMilliseconds[aviFileIndex];
                }
            }

            if (requireFileSwap)
            {
                // The file is swapped before SetTime so the time applies to the newly loaded
                // media.
                SetMediaFileIndex(iVideoPlayerViewModel, aviFileIndex);
            }

            iVideoPlayerViewModel.MediaPlayer.SetTime(timeInAviFileMilliseconds);

            // Update mapping if controlling player
            if (iVideoPlayerViewModel.IsControllingPlayer)
            {
                // Seeking the controlling player re-aligns every other player to it.
                SynchCompareLapVideosToReferenceLap();
            }
        }
        catch (Exception ex)
        {
            RLLogger.GetLogger().LogException(ex);
        }
    }

    /// <summary>
    /// Gets the index of the file containing the given combined time in milliseconds.
    /// </summary>
    /// <param name="iVideoPlayerViewModel">Player view model instance.</param>
    /// <param name="combinedTimeInMilliseconds">Combined time milliseconds.</param>
    /// <returns></returns>
    private static int GetFileIndexContainingTime(IVideoPlayerViewModel iVideoPlayerViewModel, long combinedTimeInMilliseconds)
    {
        // The table has one slot per file index, sized to the longer of the AVI time and media
        // file lists; slots outside StartFile..EndFile keep zero and an empty path, so they never
        // match.
        int maxIndex = Math.Max(iVideoPlayerViewModel.AviStartTimesMilliseconds.Count, iVideoPlayerViewModel.MediaFiles.Count);
        List<(double, string)> combinedTimesAndFilepaths = new(Enumerable.Repeat((0d, string.Empty), maxIndex));
        bool isAllMode = iVideoPlayerViewModel.Key.EndsWithToken("|All", StringComparison.InvariantCultureIgnoreCase);

        double combinedTimeMilliseconds = 0;
        for (int iterator = iVideoPlayerViewModel.StartFile; iterator <= iVideoPlayerViewModel.EndFile; iterator++)
        {
            combinedTimeMilliseconds += iVideoPlayerViewModel.AviStartTimesMilliseconds.ElementAtOrDefault(iterator);
            var endTimeMilliseconds = iVideoPlayerViewModel.CombinedAviEndTimesMilliseconds.ElementAtOrDefault(iterator);
            // In All mode the running sum of AVI start times from StartFile is subtracted from
            // each file end, which matches the zero-based combined timeline AddPlayer gives
            // whole-session players.
            if (isAllMode)
            {
                endTimeMilliseconds -= combinedTimeMilliseconds;
            }

            var file = iVideoPlayerViewModel.MediaFiles.ElementAtOrDefault(iterator)?.Path ?? string.Empty;
            combinedTimesAndFilepaths[iterator] = (endTimeMilliseconds, file);

        }

        // Picks the first file whose end lies after the time and which has a path. For ends 60000
        // and 105200, time 70000 gives 1, and time 60000 also gives 1, because a file's end
        // belongs to the next file.
        int index = combinedTimesAndFilepaths.FindIndex(pair => combinedTimeInMilliseconds < pair.Item1 && !string.IsNullOrEmpty(pair.Item2));

        if (index >= 0)
        {
            return index;
        }

        // Past the last slot's end the last index is returned; otherwise, for example when no slot
        // has a path, StartFile is used.
        if (combinedTimeInMilliseconds > combinedTimesAndFilepaths.LastOrDefault().Item1)
        {
            return combinedTimesAndFilepaths.Count - 1;
        }

        return iVideoPlayerViewModel.StartFile;
    }

    /// <summary>
    /// Changes the playback rate depending on the direction multiplier.
    /// </summary>
    /// <param name="direction"></param>
    public void ChangePlaybackRate(int direction)
    {
        // IndexOf is -1 when the current speed is not in the list, so a decrease does nothing and
        // an increase selects the first speed. With speeds 0.5, 1 and 2 at 1, a positive direction
        // selects 2 and a further one leaves 2; a zero direction changes nothing.
        int availablePlaybackRateIndex = iVideoViewModel.AvailablePlaybackSpeeds.IndexOf(iVideoViewModel.PlaybackSpeed);

        if (direction < 0)
        {
            // Check to see if able to decrease playback rate.
            if (availablePlaybackRateIndex > 0)
            {
                iVideoViewModel.PlaybackSpeed = iVideoViewModel.AvailablePlaybackSpeeds[availablePlaybackRateIndex - 1];
            }
        }
        else if (direction > 0)
        {
            // Check to see if able to increase playback rate.
            if (availablePlaybackRateIndex < iVideoViewModel.AvailablePlaybackSpeeds.Count - 1)
            {
                iVideoViewModel.PlaybackSpeed = iVideoViewModel.AvailablePlaybackSpeeds[availablePlaybackRateIndex + 1];
            }
        }
    }

    /// <summary>
    /// Sets the input playback rate.
    /// </summary>
    /// <param name="playbackRate"></param>
    public void SetPlaybackRate(float playbackRate)
    {
        // Runs on a background task that is not waited for; StartNew with an async lambda returns
        // a task wrapping the inner one, and both are discarded. Each player's stored rate is set
        // even when it has no engine yet.
        _ = Task.Factory.StartNew(async () =>
        {
            foreach (var videoPlayerViewModel in iVideoViewModel.Players.ToList())
            {
                videoPlayerViewModel.PlaybackRate = playbackRate;
                if (videoPlayerViewModel.MediaPlayer is not null)
                {
                    _ = await videoPlayerViewModel.MediaPlayer.SetRateAsync(playbackRate);
                }
            }
        });
    }

    /// <summary>
    /// Sets the index of the media file.
    /// </summary>
    /// <param name="iVideoPlayerViewModel"></param>
    /// <param name="aviFileIndex"></param>
    private void SetMediaFileIndex(IVideoPlayerViewModel iVideoPlayerViewModel, int aviFileIndex)
    {
        try
        {
            // int.MinValue is treated as an undefined file number and replaced by StartFile.
            if (aviFileIndex == int.MinValue)
            {
                aviFileIndex = iVideoPlayerViewModel.StartFile;
            }

            // Nothing happens if the file is already current, so repeated synchronisation does not
            // reload media.
            if (iVideoPlayerViewModel.CurrentFile == aviFileIndex)
            {
                return;
            }

            // Media player may not be available yet because it is created on a different thread.
            // Abort if media player is not available yet.
            if (iVideoPlayerViewModel.MediaPlayer is null)
            {
                return;
            }

            // CurrentFile is updated before the media swap starts; SetMediaAsync is not awaited,
            // so the new file may still be loading when the caller sets a time.
            iVideoPlayerViewModel.CurrentFile = aviFileIndex;
            iVideoPlayerViewModel.MediaPlayer.SetMediaAsync(iVideoPlayerViewModel.MediaFiles[iVideoPlayerViewModel.CurrentFile]);
        }
        catch (Exception ex)
        {
            RLLogger.GetLogger().LogException(ex);
        }
    }

    /// <summary>
    /// Gets the metadata of the specified video file.
    /// </summary>
    /// <param name="videoPath"></param>
    /// <returns></returns>
    public IVideoFileInfo GetVideoInfo(string videoPath)
    {
        var videoFileInfo = new VideoFileInfo();

        // This will help prevent popups interrupting the checking process.
        if (!File.Exists(videoPath))
        {
            // A missing file returns IVideoFileInfo.Empty() before the shell is queried.
            return IVideoFileInfo.Empty();
        }

        uint? height = null;
        uint? width = null;
        uint? frameRate = null;
        ulong? duration = null;

        try
        {
            // Reads frame size, frame rate and duration from the Windows shell property system; if
            // any read throws, the values fall back to 1920 by 1080 with zero frame rate and zero
            // duration.
            ShellProperties.PropertySystem propertySystem = ShellFile.FromFilePath(videoPath).Properties.System;
            height = propertySystem.Video.FrameHeight.Value;
            width = propertySystem.Video.FrameWidth.Value;
            frameRate = propertySystem.Video.FrameRate.Value;
            duration = propertySystem.Media.Duration.Value;
        }
        catch (Exception)
        {
            height = 1080;
            width = 1920;
            frameRate = 0;
            duration = 0;
        }
        finally
        {
            // Shell duration is in 100-nanosecond units, so multiplying by 0.0001 gives
            // milliseconds: 600,000,000 units become 60,000 ms. Frame rate is in frames per
            // thousand seconds, so 29970 becomes 29.97 and rounds up to 30; a missing value gives
            // 30, while the exception fallback gives 0.
            videoFileInfo.Duration = (duration is null ? 0 : Convert.ToUInt64(duration)) * 0.0001;
            videoFileInfo.Height = Convert.ToInt32(height);
            videoFileInfo.FramesPerSecond = (int)Math.Ceiling(frameRate is null ? 30 : Convert.ToUInt32(frameRate) * 0.001);
            videoFileInfo.Width = Convert.ToInt32(width);

            // Force non-recognised video resolutions (i.e. 720*576 and 720*480) to square pixels.
            if (videoFileInfo.Width == 720 && videoFileInfo.Height == 576)
            {
                videoFileInfo.Width = 785;
            }

            if (videoFileInfo.Width == 720 && videoFileInfo.Height == 480)
            {
                videoFileInfo.Height = 528;
            }
        }

        // Returned after finally, so the conversions above apply whether or not the shell read
        // succeeded.
        return videoFileInfo;
    }

    /// <summary>
    /// Single worker loop that runs until TryDequeueGeneration finds the queue empty. That same
    /// call clears taskRunning under the lock, so CreateIdealLapVideo knows to start a new worker.
    /// </summary>
    private async Task ProcessGenerationQueue()
    {
        while (TryDequeueGeneration(out int? sessionIndex))
        {
            var settings = IServiceHelper.GetService<IVideoGenerationSettings>();
            // A null index means the ideal lap across all sessions, and the source path then falls
            // back to the first session's key.
            settings.SessionIndex = sessionIndex;
            settings.FfmpegPath = ChannelNameResolver.FfmpegPath;
            settings.SourceSessions = iSessionsModel;
            settings.SourceVboPath = iSessionsModel.SessionModels[sessionIndex ?? 0].Key;
            settings.PlaceholderVideoPath = ChannelNameResolver.IdealPlaceholderPath;

            // Source video paths and their info are added per session in session order, with
            // duplicates removed within each session, so the generator gets one list per session.
            foreach (var session in iSessionsModel.SessionModels)
            {
                // Obtain source video filenames.
                var sourceVideoPaths = session.LapModels.SelectMany(l => l.VideoFilenames).Distinct().ToList();

                // Get the video information data for the source videos.
                var sourceVideos = sourceVideoPaths.Select(GetVideoInfo).ToList();

                settings.SourceVideoPaths.Add(sourceVideoPaths);
                settings.SourceVideosInfoList.Add(sourceVideos);
            }

            // The additional filename text is a fixed suffix. When the first session's ideal lap
            // start-finish timings are non-empty, they are put in front of it, joined by a hyphen.
            string? circuitRef = "v3";
            string timings = IVideoGenerationService.GetIdealLapStartFinishString(iSessionsModel.SessionModels[0], iSessionsModel);
            if (!string.IsNullOrEmpty(timings))
            {
                circuitRef = string.Join("-", new string[] { timings, circuitRef });
            }

            var circuits = settings.SourceSessions.CircuitModels;
            // With no circuits loaded this queued index is skipped; otherwise the selected
            // circuit's name is used, and First requires one circuit to be selected.
            if (circuits.Count == 0)
            {
                continue;
            }
            var circuitName = circuits.First(c => c.IsSelected).Name;

            settings.SectorType = iGeneralSettingsModel.SectorGenerationMode;
            settings.NumberOfSectors = iGeneralSettingsModel.NumberOfSectors;
            settings.AdditionalFilenameText = circuitRef;
            settings.CircuitName = circuitName;

            try
            {
                // A failed generation is logged and the loop moves on to the next queued index;
                // the lap's filenames are only replaced after success.
                await IServiceHelper.GetService<IVideoGenerationService>().Generate(settings);
            }
            catch (Exception ex)
            {
                RLLogger.GetLogger().LogException(ex);
                continue;
            }

            // After generation the matching ideal lap, per session or across all sessions, points
            // at the single destination file. An existing player for that lap gets rebuilt media
            // metadata and a VideoPlayerUpdateMessage.
            if (sessionIndex is not null)
            {
                var iSessionModel = iSessionsModel.SessionModels[(int)sessionIndex];
                if (iSessionModel.IdealLapModel is not null)
                {
                    iSessionModel.IdealLapModel.VideoFilenames = new List<string>() { settings.DestinationVideoPath };
                    var playerViewModel = iVideoViewModel.Players.FirstOrDefault(p => string.Equals(p.Key, iSessionModel.IdealLapModel.Key));
                    if (playerViewModel is not null)
                    {
                        playerViewModel.MediaFiles = GetMediaMetadata(iSessionModel.IdealLapModel, playerViewModel);
                        IServiceHelper.Send<VideoPlayerUpdateMessage>(VideoPlayerUpdateMessage.Create(playerViewModel));
                    }
                }
            }
            else
            {
                if (iSessionsModel.IdealLapModel is not null)
                {
                    iSessionsModel.IdealLapModel.VideoFilenames = new List<string>() { settings.DestinationVideoPath };
                    var playerViewModel = iVideoViewModel.Players.FirstOrDefault(p => string.Equals(p.Key, iSessionsModel.IdealLapModel.Key));
                    if (playerViewModel is not null)
                    {
                        playerViewModel.MediaFiles = GetMediaMetadata(iSessionsModel.IdealLapModel, playerViewModel);
                        IServiceHelper.Send<VideoPlayerUpdateMessage>(VideoPlayerUpdateMessage.Create(playerViewModel));
                    }
                }
            }
        }
    }

    private bool TryDequeueGeneration(out int? sessionIndex)
    {
        // The empty check and the clearing of taskRunning happen under one lock, so an index
        // enqueued after the worker decides to stop starts a new worker instead of waiting in the
        // queue.
        lock (taskLockObject)
        {
            if (generationQueue.TryDequeue(out sessionIndex))
            {
                return true;
            }

            taskRunning = false;
            return false;
        }
    }

    public void CreateIdealLapVideo(int? sourceSessionIndex)
    {
        lock (taskLockObject)
        {
            // Every request is queued, duplicates included; only a request made while no worker is
            // running starts one, and later requests are picked up by that worker's loop.
            generationQueue.Enqueue(sourceSessionIndex);
            if (taskRunning)
            {
                return;
            }

            taskRunning = true;

            // The worker runs on the thread pool and is not awaited.
            _ = Task.Factory.StartNew(ProcessGenerationQueue);
        }
    }

    /// <summary>
    /// Adds a player for each of the given laps.
    /// </summary>
    /// <param name="iLapModels"></param>
    /// <param name="iLapViewModels"></param>
    /// <param name="iSessionService"></param>
    private void AddPlayers(List<ILapModel> iLapModels, List<ILapViewModel> iLapViewModels, ISessionService iSessionService)
    {
        // Models and view models are paired by index, so the view model list must be at least as
        // long. Each lap gets the AVI times of its own session, and AddPlayer returns the existing
        // player for keys already shown.
        for (int i = 0; i < iLapModels.Count; i++)
        {
            var iLapModel = iLapModels[i];
            var iLapViewModel = iLapViewModels[i];
            var aviTimes = iSessionService.GetAviTimesFromSessionContainingLap(iLapModel.Key);
            AddPlayer(iLapModel, iLapViewModel, aviTimes);
        }
    }

    /// <summary>
    /// Adds a player for the whole of each session.
    /// </summary>
    /// <param name="iSessionService"></param>
    private void AddAllPlayers(ISessionService iSessionService)
    {
        var iSessionsViewModel = IServiceHelper.GetService<ISessionsViewModel>();
        // Sessions and session view models are paired by position; a session lacking a
        // whole-session model or view model gets no player.
        for (int i = 0; i < iSessionsModel.SessionModels.Count; i++)
        {
            var iSessionModel = iSessionsModel.SessionModels[i];
            var iSessionViewModel = iSessionsViewModel.SessionViewModels.ElementAtOrDefault(i);
            if (iSessionModel.WholeSessionModel is not null && iSessionViewModel?.WholeSessionViewModel is not null)
            {
                AddPlayer(iSessionModel.WholeSessionModel, iSessionViewModel.WholeSessionViewModel, iSessionModel.AviStartTimes);
            }
        }
    }

    /// <summary>
    /// Determines whether the player has moved past its combined start time.
    /// </summary>
    /// <param name="iVideoPlayerViewModel"></param>
    /// <returns></returns>
    internal static bool IsPastCombinedStart(IVideoPlayerViewModel iVideoPlayerViewModel)
    {
        // Combined times are whole milliseconds, so adding 0.04 makes this true only once the
        // current time is strictly after the start: with start 5000, 5000 gives false and 5001
        // gives true.
        return iVideoPlayerViewModel.CombinedCurrentTimeMilliseconds >= iVideoPlayerViewModel.CombinedStartTimeMilliseconds + 0.04;
    }

    /// <summary>
    /// Determines whether the player has reached the requested state, or has ended.
    /// </summary>
    /// <param name="iVideoPlayerViewModel"></param>
    /// <param name="requestedState"></param>
    /// <returns></returns>
    internal static bool IsInRequestedState(IVideoPlayerViewModel iVideoPlayerViewModel, PlayerState requestedState)
    {
        // Ended counts as done for any request, so a player at its end does not hold up the wait
        // in HandleChangePlayerState. Stopped and other non-playing requests are satisfied only by
        // Paused.
        if (iVideoPlayerViewModel.State == PlayerState.Ended)
        {
            return true;
        }

        if (requestedState != PlayerState.Playing)
        {
            return iVideoPlayerViewModel.State == PlayerState.Paused;
        }

        return iVideoPlayerViewModel.State == PlayerState.Playing;
    }

    #region Resynch Video Player VM

    private void StartVideoTimer()
    {
        var controllingPlayer = iVideoViewModel.ControllingPlayer;
        // No timer starts when the controlling player has no engine or is already at or past its
        // combined end.
        if (controllingPlayer?.MediaPlayer is null){
            return;
        }

        if (controllingPlayer.CombinedCurrentTimeMilliseconds >= controllingPlayer.CombinedEndTimeMilliseconds)
        {
            return;
        }

        var iSessionModel = IServiceHelper.GetService<ISessionService>().GetSessionModelAndLapModelMatchingKey(controllingPlayer.Key).iSessionModel;
        // The timer interval is the session sample interval scaled by 1000, so 0.1 gives 100; a
        // missing session or a zero interval gives 0.1 instead.
        double sampleInterval = iSessionModel?.SampleInterval * 1000 ?? 0.1;
        if (sampleInterval == 0)
        {
            sampleInterval = 0.1;
        }

        // The tick handler measures elapsed time from LastPlayerVmTimeMilliseconds, which holds
        // DateTime ticks, so it is reset here to the start moment, and the engine time is captured
        // at the same moment.
        long time = DateTime.Now.Ticks;
        iVideoViewModel.LastPlayerVmTimeMilliseconds = time;
        iVideoViewModel.LastVlcPlayerTimeMilliseconds = controllingPlayer.MediaPlayer.Time;
        iVideoViewModel.LastVlcPlayerTimestamp = time;

        iVideoViewModel.PlaybackTimer.Interval = sampleInterval ;
        // Unsubscribing before subscribing keeps a single handler attached even if the timer is
        // started repeatedly.
        iVideoViewModel.PlaybackTimer.Elapsed -= OnPlaybackTimerTick;
        iVideoViewModel.PlaybackTimer.Elapsed += OnPlaybackTimerTick;
        iVideoViewModel.PlaybackTimer.Start();
    }

    private void StopVideoTimer()
    {
        // Stops the timer and detaches the handler; a tick that is already running may still
        // finish.
        iVideoViewModel.PlaybackTimer.Stop();
        iVideoViewModel.PlaybackTimer.Elapsed -= OnPlaybackTimerTick;
    }

    /// <summary>
    /// This timer handler is async void and runs on a thread-pool thread, so its exceptions are
    /// logged in the catch.
    /// </summary>
    private async void OnPlaybackTimerTick(object? sender, System.Timers.ElapsedEventArgs e)
    {
        try
        {


            if (iVideoViewModel.ControllingPlayer is null)
            {
                return;
            }

            var tickedVideoPlayerViewModel = iVideoViewModel.ControllingPlayer;
            // A paused controlling player ends the timer loop and re-aligns the other players to
            // where it stopped.
            if (tickedVideoPlayerViewModel.State == PlayerState.Paused)
            {
                StopVideoTimer();
                SynchCompareLapVideosToReferenceLap();
                return;
            }

            // Calculate elapsed time and update local time tracking.
            var signalDeltaTime = e.SignalTime;
            // Ticks are 100 ns, so multiplying by 0.0001 gives milliseconds. For example, 100 ms
            // between ticks is 1,000,000 ticks, and at playback speed 2 this advances the combined
            // time by 200 ms.
            var timeDelta = (decimal)(signalDeltaTime.Ticks - iVideoViewModel.LastPlayerVmTimeMilliseconds) * 0.0001M;
            iVideoViewModel.LastPlayerVmTimeMilliseconds = DateTime.Now.Ticks;

            // Use speed multiplier to update time progress.
            tickedVideoPlayerViewModel.CombinedCurrentTimeMilliseconds += Convert.ToInt64(timeDelta * (decimal)iVideoViewModel.PlaybackSpeed.Value);

            // Obtain playback time from VLC playback engine instance.
            decimal actualTimeMilliseconds = Math.Max((decimal)iVideoViewModel.LastVlcPlayerTimeMilliseconds * 0.0001M, (decimal)tickedVideoPlayerViewModel.CurrentTimeMilliseconds);
            // The cursor uses the larger of the scaled last engine time and the player's
            // CurrentTimeMilliseconds. Whole-session players subtract their start time, with a
            // floor of zero, before the value is converted to seconds.
            if (tickedVideoPlayerViewModel.Key.EndsWithToken("|All", StringComparison.InvariantCultureIgnoreCase))
            {
                actualTimeMilliseconds = Math.Max(0, actualTimeMilliseconds - tickedVideoPlayerViewModel.StartTimeMilliseconds);
            }
            var newCursorPositionInSeconds = actualTimeMilliseconds * 0.001M;

            // Update time which drives the map and graph positions.
            await iGraphService.SetControllingPlayerCursorPosition(newCursorPositionInSeconds);
            // The graph cursor is updated and then the map cursor, both before the end check.
            await iMapService.SetControllingPlayerCursorPositionAsync(newCursorPositionInSeconds);

            // If controlling player ends, trigger a pause across all video players.
            if (tickedVideoPlayerViewModel.CombinedCurrentTimeMilliseconds > tickedVideoPlayerViewModel.CombinedEndTimeMilliseconds)
            {
                // Going past the combined end pauses every player through the normal state change
                // path, whose Paused branch also stops this timer.
                await HandleChangePlayerState(PlayerStateChangedMessage.Create(PlayerState.Paused));
            }
        }
        catch (Exception ex)
        {
            RLLogger.GetLogger().LogException(ex);
        }
    }

    /// <summary>
    /// Handle stop button toggling between start, stop and resume.
    /// </summary>
    /// <param name="message"></param>
    public async void Receive(PlayerStateChangedMessage2 message)
    {
        try
        {
            var requestedState = message.Value;
            // Nothing happens without a controlling player, since all of the position bookkeeping
            // below belongs to it.
            if (iVideoViewModel.ControllingPlayer is null)
            {
                return;
            }

            var controllingPlayer = iVideoViewModel.ControllingPlayer;

            // On play, remember the position played from and keep the cursor in view.
            if (requestedState == PlayerState.Playing)
            {
                // Playing records the start point as both the current stop position and the last
                // played-from position, resets the stop button cycle to its first state and shows
                // the pause image.
                iVideoViewModel.CurrentStopPosition = controllingPlayer.CombinedCurrentTimeMilliseconds;
                iVideoViewModel.LastPlayedFromPosition = controllingPlayer.CombinedCurrentTimeMilliseconds;
                iVideoViewModel.LastStopState = StopState.Stop;
                iVideoViewModel.PlayButtonImageSource = iVideoViewModel.PlayButtonImages[PlayState.Pause];
                iVideoViewModel.StopButtonImageSource = iVideoViewModel.StopButtonImages[StopState.Stop];
                await iGraphService.EnsureCursorInView();
                return;
            }

            // A zero stop position is replaced by the combined start, so the cycle always has a
            // position to return to.
            if (iVideoViewModel.CurrentStopPosition == 0)
            {
                iVideoViewModel.CurrentStopPosition = controllingPlayer.CombinedStartTimeMilliseconds;
            }

            // On Stop, go through necessary logic based on last stop state, otherwise
            // reset to start for pause.
            if (message.Value == PlayerState.Stopped)
            {
                // Stop button cycle: from Stop it advances to LastPosition once the player is past
                // its start. LastPosition jumps back to where playback last started and then moves
                // to StartPosition or Stop, and StartPosition jumps to the combined start. For
                // example, with start 5000, played from 12000 and paused at 20000, the first stop
                // returns to 12000 and the next to 5000.
                if (iVideoViewModel.LastStopState == StopState.Stop)
                {
                    if (IsPastCombinedStart(controllingPlayer))
                    {
                        iVideoViewModel.LastStopState = StopState.LastPosition;
                        iVideoViewModel.StopButtonImageSource = iVideoViewModel.StopButtonImages[StopState.LastPosition];
                        iVideoViewModel.PlayButtonImageSource = iVideoViewModel.PlayButtonImages[PlayState.Play];
                    }
                }
                else if (iVideoViewModel.LastStopState == StopState.LastPosition)
                {
                    controllingPlayer.CombinedCurrentTimeMilliseconds = (long)Math.Max(iVideoViewModel.LastPlayedFromPosition, controllingPlayer.CombinedStartTimeMilliseconds);
                    iVideoViewModel.LastStopState = IsPastCombinedStart(controllingPlayer) ? StopState.StartPosition : StopState.Stop;
                    iVideoViewModel.StopButtonImageSource = iVideoViewModel.StopButtonImages[iVideoViewModel.LastStopState];
                    iVideoViewModel.CurrentStopPosition = controllingPlayer.CombinedCurrentTimeMilliseconds;
                }
                else if (iVideoViewModel.LastStopState == StopState.StartPosition)
                {
                    iVideoViewModel.LastStopState = StopState.Stop;
                    controllingPlayer.CombinedCurrentTimeMilliseconds = controllingPlayer.CombinedStartTimeMilliseconds;
                    iVideoViewModel.StopButtonImageSource = iVideoViewModel.StopButtonImages[StopState.Stop];
                }
            }
            else if (message.Value == PlayerState.Paused)
            {
                // Pausing moves the previous stop position into LastPlayedFromPosition and stores
                // the current time, so the next stop press returns to where playback began.
                iVideoViewModel.LastPlayedFromPosition = iVideoViewModel.CurrentStopPosition;
                iVideoViewModel.CurrentStopPosition = controllingPlayer.CombinedCurrentTimeMilliseconds;
                iVideoViewModel.StopButtonImageSource = iVideoViewModel.StopButtonImages[StopState.LastPosition];
                iVideoViewModel.PlayButtonImageSource = iVideoViewModel.PlayButtonImages[PlayState.Play];
                iVideoViewModel.LastStopState = StopState.LastPosition;
            }

            // Seek the controlling player to its current time.
            SeekPlayer(controllingPlayer, controllingPlayer.CombinedCurrentTimeMilliseconds, 0);

            // Ensure spectrum chart updates accordingly.
            long newCursorPositionInMilliseconds = controllingPlayer.Key.EndsWithToken("|All", StringComparison.InvariantCultureIgnoreCase) ?
                Math.Max(0, controllingPlayer.CurrentTimeMilliseconds - controllingPlayer.StartTimeMilliseconds) :
                controllingPlayer.CurrentTimeMilliseconds;
            // Whole-session players measure the cursor from their start time, and the millisecond
            // value is converted to seconds for the graph.
            await iGraphService.SetControllingPlayerCursorPosition(newCursorPositionInMilliseconds * 0.001M);
        }
        catch (Exception ex)
        {
            RLLogger.GetLogger().LogException(ex);
        }
    }



    /// <summary>
    /// Synchronises compare laps to reference lap based on mapping.
    /// </summary>
    public async void SynchCompareLapVideosToReferenceLap()
    {
        try
        {
            // Without an engine on the controlling player nothing is synchronised, including the
            // full-screen copy.
            if (iVideoViewModel.ControllingPlayer?.MediaPlayer is null)
            {
                return;
            }

            var iSessionService = IServiceHelper.GetService<ISessionService>();
            var iGraphViewModel = IServiceHelper.GetService<IGraphViewModel>();

            var iLapModel = iSessionService.GetLapModel(iVideoViewModel.ControllingPlayer.Key);

            if (iLapModel is null)
            {
                return;
            }

            // Obtain the converted value from the graph cursor position.
            double result = iGraphViewModel.GetConvertedCursorValue(iLapModel);
            // The converted cursor value is used below as a fractional sample position; a NaN or
            // negative value stops the synchronisation.
            if (double.IsNaN(result) || result < 0)
            {
                return;
            }

            // Figure out which video from the other video players need synchronising.
            foreach (var videoPlayerViewModel in iVideoViewModel.Players.ToList())
            {
                // Only the other players that have an engine are moved; the controlling player is
                // the source.
                if (videoPlayerViewModel.IsControllingPlayer || videoPlayerViewModel.MediaPlayer is null)
                {
                    continue;
                }

                int aviFileIndex = -1;
                long combinedCurrentTimeInMilliseconds = -1;

                // Get the current lap associated with the mapping.
                var iLapModel2 = iSessionService.GetLapModel(videoPlayerViewModel.Key);

                if (iLapModel2 is null)
                {
                    continue;
                }

                // In the time and distance graph modes the cursor is found in this lap by time or
                // by distance; other modes use the lap's alignment channel when it has one. Each
                // branch reads the combined-time channel at the found fractional position through
                // Interpolators.Dlerp and takes the file number from the floored sample.
                if (iGraphViewModel.GraphMode == GraphMode.Time)
                {
                    // Get lap model position at cursor time.
                    double cursorValue = iGraphViewModel.CursorValue;
                    double position = iLapModel2.FindPositionAtTime(cursorValue);

                    var (interpolatedValue, floored, ceiled) = Interpolators.Dlerp(iLapModel2.SampleModels.GetChannelValues(VBoxChannel.CombinedTime).ToList(), position);

                    // Abort if the time cannot be interpolated.
                    if (double.IsNaN(interpolatedValue))
                    {
                        // A NaN here returns from the whole method, so players later in the list
                        // and the full-screen player are not updated.
                        return;
                    }

                    combinedCurrentTimeInMilliseconds = (long)interpolatedValue;
                    aviFileIndex = (int)iLapModel2.SampleModels[floored].GetChannelValue(VBoxChannel.AVIFileFrame);
                }
                else if (iGraphViewModel.GraphMode == GraphMode.Distance)
                {
                    // Get lap model position at cursor distance.
                    double cursorValue = iGraphViewModel.CursorValue;
                    // The distance position is moved one sample forward and clamped to the last
                    // sample: with 41 samples, a found position of 40.2 becomes 40.
                    double position = Math.Min(iLapModel2.FindPositionAtDistance(cursorValue) + 1, iLapModel2.SampleModels.Count - 1);

                    var (interpolatedValue, floored, ceiled) = Interpolators.Dlerp(iLapModel2.SampleModels.GetChannelValues(VBoxChannel.CombinedTime).ToList(), position);

                    // Abort if the time cannot be interpolated.
                    if (double.IsNaN(interpolatedValue))
                    {
                        return;
                    }

                    combinedCurrentTimeInMilliseconds = (long)interpolatedValue;
                    aviFileIndex = (int)iLapModel2.SampleModels[floored].GetChannelValue(VBoxChannel.AVIFileFrame);
                }
                else if (iLapModel2.AlignmentChannel.Count > 0)
                {
                    // Get lap model position at the aligned cursor position.
                    double position = iLapModel2.GetAlignmentPosition(result);

                    var (interpolatedValue, floored, ceiled) = Interpolators.Dlerp(iLapModel2.SampleModels.GetChannelValues(VBoxChannel.CombinedTime).ToList(), position);

                    // Abort if the time cannot be interpolated.
                    if (double.IsNaN(interpolatedValue))
                    {
                        return;
                    }

                    combinedCurrentTimeInMilliseconds = (long)interpolatedValue;
                    aviFileIndex = (int)iLapModel2.SampleModels[floored].GetChannelValue(VBoxChannel.AVIFileFrame);
                }

                // When no branch set the values, both the file and the time come from the sample
                // at the floored cursor position, clamped to the last sample; -1 marks a value
                // that was not set.
                var floorSampleIndex = (int)Math.Min(Math.Floor(result), iLapModel2.SampleModels.Count - 1);
                if (aviFileIndex == -1)
                {
                    aviFileIndex = (int)Math.Floor(iLapModel2.SampleModels[floorSampleIndex].GetChannelValue(VBoxChannel.AVIFileFrame));
                }

                if (combinedCurrentTimeInMilliseconds == -1)
                {
                    combinedCurrentTimeInMilliseconds = (long)Math.Floor(iLapModel2.SampleModels[floorSampleIndex].GetChannelValue(VBoxChannel.CombinedTime));
                }

                if (videoPlayerViewModel.MediaPlayer is null)
                {
                    continue;
                }

                // The file is switched before the time is set, and the time passed is the combined
                // time found above.
                SetMediaFileIndex(videoPlayerViewModel, aviFileIndex);
                videoPlayerViewModel.MediaPlayer.SetTime(combinedCurrentTimeInMilliseconds);

                // With a full-screen player open, AutoUpdateFrameAsync is also awaited for each
                // synchronised player, using the current time.
                if (iVideoViewModel.FullScreenWindowVideoPlayer is not null)
                {
                    var currentTime = DateTime.Now;
                    await videoPlayerViewModel.MediaPlayer.AutoUpdateFrameAsync(currentTime);
                }
            }

            if (iVideoViewModel.FullScreenWindowVideoPlayer is null)
            {
                return;
            }
            
            // The full-screen player mirrors the player whose key equals its own key after
            // TrimFull.
            var sourcePlayer = iVideoViewModel.Players.FirstOrDefault(p => string.Equals(p.Key, iVideoViewModel.FullScreenWindowVideoPlayer.Key.TrimFull()));
            var sourceMediaPlayer = sourcePlayer?.MediaPlayer;

            if (sourceMediaPlayer is null)
            {
                return;
            }
            
            var fullScreenMediaPlayer = iVideoViewModel.FullScreenWindowVideoPlayer?.MediaPlayer;

            if (fullScreenMediaPlayer is null)
            {
                return;
            }
            
            // Wait for the source video player to actually update before pausing on the fullscreen video player.
            DateTime endTime = DateTime.Now.AddMilliseconds(500);
            // Polls every 50 ms for up to about half a second until the source engine reports
            // Paused, then copies its time, even if the timeout expired first.
            do
            {
                await Task.Delay(50);
            }
            while ((sourceMediaPlayer.State != PlayerState.Paused) && DateTime.Now < endTime);

            var time = sourceMediaPlayer.Time;
            var updateResult = DateTime.Now;
                
            fullScreenMediaPlayer.SetTime(time);
            await fullScreenMediaPlayer.AutoUpdateFrameAsync(updateResult);
        }
        catch
        {
        }
    }

    #endregion

    #endregion

    #region IMediaPlayerEvents Methods

    public void MediaPlayerTimeChanged(object? sender, long e)
    {
        // Engine time callback: stores the reported time and the DateTime ticks at which it
        // arrived; the playback timer reads the stored time when it works out the cursor position.
        long timeInMilliseconds = e;
        long timestamp = DateTime.Now.Ticks;

        iVideoViewModel.LastVlcPlayerTimeMilliseconds = timeInMilliseconds;
        iVideoViewModel.LastVlcPlayerTimestamp = timestamp;
    }

    public IVideoPlayerViewModel? GetVideoPlayerViewModelMatchingKey(string key)
    {
        // Unlike the other key lookups here, which use the default ordinal comparison, this one
        // ignores case.
        return iVideoViewModel.Players.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.InvariantCultureIgnoreCase));
    }

    public IVideoPlayerViewModel? GetControllingPlayerViewModel()
    {
        // Reads the IsControllingPlayer flags rather than the ControllingPlayer property, so it
        // returns the first flagged player even when the property has not been updated.
        return iVideoViewModel.Players.FirstOrDefault(p => p.IsControllingPlayer);
    }

    #endregion
}
