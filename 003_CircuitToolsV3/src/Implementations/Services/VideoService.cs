/*
 * Drives the video players that mirror the selected laps or sessions. It builds one player per lap
 * key, maps the lap's sample data onto a combined timeline that spans the session's video files,
 * and creates the VLC media players that show them. Play, pause and stop requests arrive as
 * messages; HandleChangePlayerState applies each one to every player and then broadcasts
 * PlayerStateChanged, whose handler moves the stop-button cycle, seeks the controlling player and
 * moves the graph cursor. While playing, a timer advances the controlling player's combined time
 * by wall-clock time times the playback speed and moves the graph and map cursors. After any seek
 * of the controlling player, SynchCompareLapVideosToReferenceLap moves every other player to the
 * matching point of its own lap, and ideal-lap video requests are queued and generated one at a
 * time on a background task.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using LibVLCSharp.Shared;
using LibVLCSharp.WPF;
using Microsoft.WindowsAPICodePack.Shell;
using Melmevo.DataSource;
using Melmevo.Maths;
using Melmevo.Utilities;

namespace CircuitToolsV3.Implementations.Services
{
    /// <summary>
    /// Holds only the state the message handlers share: the generation queue with its running flag,
    /// and the re-entrancy and marquee flags. All player data lives on the injected video view
    /// model, so every handler reads and writes the same Players list and ControllingPlayer.
    /// </summary>
    public class VideoService : ServiceBase, IVideoService, IInitializeService,
        IRecipient<PlayerStateChangeMessage>,
        IRecipient<PlayerStateChangedMessage2>,
        IRecipient<UnitSignalMessage>,
        IRecipient<PlaybackRateChangedMessage>,
        IRecipient<IncrementOrDecrementMessage>,
        IRecipient<SynchTimeChangedMessage>,
        IRecipient<StateToggledMessage>,
        IRecipient<SettingsValuesMessage>
    {
        #region Properties

        private IGeneralSettingsModel iGeneralSettingsModel;
        private IGraphService iGraphService;
        private IMapService iMapService;
        private ISessionsModel iSessionsModel;
        private IVideoViewModel iVideoViewModel;
        /// <summary>
        /// Pending ideal-lap generation requests. A null entry stands for the ideal lap built
        /// across all sessions rather than one session's ideal lap, as the else branch in
        /// DispatchVideoGeneration shows.
        /// </summary>
        private readonly Queue<int?> generationQueue;
        /// <summary>
        /// True while DispatchVideoGeneration is draining the queue. CreateIdealLapVideo sets it,
        /// and only the dispatcher's finally block clears it.
        /// </summary>
        private bool taskRunning;
        private readonly object taskLockObject;
        private readonly object showHideVideoLock;
        /// <summary>
        /// Set while a show/hide request is being handled. Requests that arrive in the meantime are
        /// dropped, not queued.
        /// </summary>
        private bool processingShowHideVideo;
        /// <summary>
        /// Records whether the marquee was last enabled, so a disable is only pushed to the players
        /// when something is showing.
        /// </summary>
        private bool marqueeCurrentlyShown;

        #endregion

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

        #region Methods

        public void Initialize()
        {
            // RegisterAll subscribes every IRecipient<T> interface this class implements, so none
            // of the Receive handlers below runs until this has been called.
            Messenger.RegisterAll(this);
        }

        #region Receive Methods

        public void Receive(IncrementOrDecrementMessage message)
        {
            // A negative value steps down the list of available speeds and a positive one steps
            // up; zero changes nothing.
            ChangePlaybackRate(message.Value);
        }

        public void Receive(PlaybackRateChangedMessage message)
        {
            SetPlaybackRate(message.Value);
        }

        /// <summary>
        /// Messaged to step every paused video forward by one frame
        /// </summary>
        /// <param name="message"></param>
        public void Receive(UnitSignalMessage message)
        {
            // Frame stepping only applies while paused, because during playback the timer owns the
            // position.
            if (iVideoViewModel.IsPlaying)
            {
                return;
            }

            // With no controlling player both values are null, so the lifted comparison below is
            // false and the step still goes ahead for every player.
            long? combinedCurrentTimeMilliseconds = iVideoViewModel.ControllingPlayer?.CombinedCurrentTimeMilliseconds;
            long? combinedEndTimeMilliseconds = iVideoViewModel.ControllingPlayer?.CombinedEndTimeMilliseconds;
            if (combinedCurrentTimeMilliseconds >= combinedEndTimeMilliseconds)
            {
                return;
            }

            // A snapshot keeps players added or removed during the loop from breaking the
            // enumeration.
            List<IVideoPlayerViewModel> listPlayers = iVideoViewModel.Players.ToList();
            foreach (IVideoPlayerViewModel iVideoPlayerViewModel in listPlayers)
            {
                if (iVideoPlayerViewModel.MediaPlayer is null)
                {
                    continue;
                }

                // Each step runs through the UI dispatcher, the thread on which
                // InstantiateMediaPlayer creates the media players.
                Application.Current.Dispatcher.Invoke(async () => await iVideoPlayerViewModel.MediaPlayer.NextFrameAsync());
            }

            // A single repaint is requested after all the players have been stepped.
            Messenger.Send(BareSignalMessage.Create());
        }

        /// <summary>
        /// Messaged to change the state of the videos i.e. Play, Pause or Stop
        /// </summary>
        public async void Receive(PlayerStateChangeMessage message)
        {
            // The try/catch keeps exceptions inside this async void handler; otherwise they would
            // be rethrown on the caller's synchronization context.
            try
            {
                // Nothing to do when every player is already in the requested state
                if (iVideoViewModel.Players.All(x => x.State == message.Value))
                {
                    return;
                }

                await HandleChangePlayerState(message);
            }
            catch (Exception ex)
            {
                RLLogger.GetLogger().LogException(ex, false);
            }
        }

        /// <summary>
        /// Messaged after the state of the videos has changed; updates the transport buttons,
        /// the stop positions and the graph cursor
        /// </summary>
        public async void Receive(PlayerStateChangedMessage2 message)
        {
            try
            {
                PlayerState playerState = message.Value;
                if (iVideoViewModel.ControllingPlayer is null)
                {
                    return;
                }

                IVideoPlayerViewModel controllingPlayer = iVideoViewModel.ControllingPlayer;

                // When playback starts, the current combined time becomes both the stop position
                // and the point the Stop cycle can return to. The cycle restarts at Stop, and the
                // play button shows the pause image.
                if (playerState == PlayerState.Playing)
                {
                    iVideoViewModel.CurrentStopPosition = controllingPlayer.CombinedCurrentTimeMilliseconds;
                    iVideoViewModel.LastPlayedFromPosition = controllingPlayer.CombinedCurrentTimeMilliseconds;
                    iVideoViewModel.LastStopState = StopState.Stop;
                    iVideoViewModel.PlayButtonImageSource = iVideoViewModel.PlayButtonImages[PlayState.Pause];
                    iVideoViewModel.StopButtonImageSource = iVideoViewModel.StopButtonImages[StopState.Stop];
                    await iGraphService.EnsureCursorInView();
                    return;
                }

                // Zero means no stop position has been set yet. RemovePlayer also leaves this
                // value after removing the controlling player, so the position falls back to the
                // player's combined start.
                if (iVideoViewModel.CurrentStopPosition == decimal.Zero)
                {
                    iVideoViewModel.CurrentStopPosition = controllingPlayer.CombinedStartTimeMilliseconds;
                }

                if (message.Value == PlayerState.Stopped)
                {
                    // Stop cycles through: stop -> last played position -> start position -> stop
                    if (iVideoViewModel.LastStopState == StopState.Stop)
                    {
                        // The first Stop only arms the cycle when there is somewhere to go back
                        // to; at the very start the state stays Stop. The seek below still applies
                        // the current position.
                        if (IsPastStart(controllingPlayer))
                        {
                            iVideoViewModel.LastStopState = StopState.LastPosition;
                            iVideoViewModel.StopButtonImageSource = iVideoViewModel.StopButtonImages[StopState.LastPosition];
                            iVideoViewModel.PlayButtonImageSource = iVideoViewModel.PlayButtonImages[PlayState.Play];
                        }
                    }
                    else if (iVideoViewModel.LastStopState == StopState.LastPosition)
                    {
                        // Returns to where playback last began, but never before the player's
                        // start. Example: with LastPlayedFromPosition 42000 and start 77000 the
                        // position is 77000, which is not past the start, so the cycle goes
                        // straight back to Stop.
                        controllingPlayer.CombinedCurrentTimeMilliseconds = (long)Math.Max(iVideoViewModel.LastPlayedFromPosition, controllingPlayer.CombinedStartTimeMilliseconds);
                        iVideoViewModel.LastStopState = IsPastStart(controllingPlayer) ? StopState.StartPosition : StopState.Stop;
                        iVideoViewModel.StopButtonImageSource = iVideoViewModel.StopButtonImages[iVideoViewModel.LastStopState];
                        iVideoViewModel.CurrentStopPosition = controllingPlayer.CombinedCurrentTimeMilliseconds;
                    }
                    else if (iVideoViewModel.LastStopState == StopState.StartPosition)
                    {
                        // The third press returns to the very start and restarts the cycle.
                        iVideoViewModel.LastStopState = StopState.Stop;
                        controllingPlayer.CombinedCurrentTimeMilliseconds = controllingPlayer.CombinedStartTimeMilliseconds;
                        iVideoViewModel.StopButtonImageSource = iVideoViewModel.StopButtonImages[StopState.Stop];
                    }
                }
                else if (message.Value == PlayerState.Paused)
                {
                    // Keeps the position playback began from, which was stored as
                    // CurrentStopPosition when Playing was handled, so the next Stop can return to
                    // it.
                    iVideoViewModel.LastPlayedFromPosition = iVideoViewModel.CurrentStopPosition;

                    // The position is derived again from the graph cursor so the paused frame
                    // matches the sample under the cursor. When that returns null, the
                    // timer-advanced time is kept.
                    long? combinedTimeMilliseconds = GetPlayerCombinedTime(controllingPlayer);
                    if (combinedTimeMilliseconds.HasValue)
                    {
                        controllingPlayer.CombinedCurrentTimeMilliseconds = combinedTimeMilliseconds.Value;
                    }

                    iVideoViewModel.CurrentStopPosition = controllingPlayer.CombinedCurrentTimeMilliseconds;
                    iVideoViewModel.StopButtonImageSource = iVideoViewModel.StopButtonImages[StopState.LastPosition];
                    iVideoViewModel.PlayButtonImageSource = iVideoViewModel.PlayButtonImages[PlayState.Play];
                    iVideoViewModel.LastStopState = StopState.LastPosition;
                }

                // Seeks the controlling player to its settled position; only a pause seeks
                // immediately. Because this is the controlling player, SeekPlayer then brings the
                // compare videos back into step.
                SeekPlayer(controllingPlayer, controllingPlayer.CombinedCurrentTimeMilliseconds, 0, message.Value == PlayerState.Paused);

                // Whole-session players count cursor time from their own start offset. Example:
                // CurrentTimeMilliseconds 125000 and StartTimeMilliseconds 5000 put the cursor at
                // 120.000 s, while other players would put it at 125.000 s.
                long cursorTimeMilliseconds = controllingPlayer.Key.EndsWithToken("|All", StringComparison.InvariantCultureIgnoreCase)
                    ? Math.Max(0, controllingPlayer.CurrentTimeMilliseconds - controllingPlayer.StartTimeMilliseconds)
                    : controllingPlayer.CurrentTimeMilliseconds;

                await iGraphService.SetControllingPlayerCursorPosition(cursorTimeMilliseconds * 0.001m);
            }
            catch (Exception ex)
            {
                RLLogger.GetLogger().LogException(ex, false);
            }
        }

        public void Receive(SettingsValuesMessage message)
        {
            (Dictionary<string, string> perSessionText, bool showLapName) = message.Value;
            // The marquee shows if either the message or the general setting asks for it.
            bool showMarquee = showLapName || iGeneralSettingsModel.ShowLapNameOnMarquee;
            // When the marquee is off and already hidden, there is nothing to change.
            if (!showMarquee && !marqueeCurrentlyShown) return;
            marqueeCurrentlyShown = showMarquee;

            // Keys with no loaded player, and players whose media player is not created yet, are
            // skipped. When showLapName is false, the player's display name is sent instead of the
            // session text.
            foreach (var (key, marqueeText) in perSessionText)
            {
                var player = iVideoViewModel.Players.FirstOrDefault(p => string.Equals(p.Key, key));
                player?.MediaPlayer?.SetDisplayTextAsync(showLapName ? marqueeText : player.DisplayName,
                    ("Enable", showMarquee ? 1 : 0));
            }
        }

        public void Receive(StateToggledMessage message)
        {
            // The unlocked read lets most overlapping calls leave cheaply. The locked
            // check-and-set below decides which single caller goes ahead.
            if (processingShowHideVideo) return;
            // Set processingShowHideVideo to true in a thread-safe manner, then proceed.
            // If another thread has already set processingShowHideVideo to true, we detect this and return.
            lock (showHideVideoLock)
            {
                if (processingShowHideVideo) return;
                processingShowHideVideo = true;
            }

            bool isVisible = message.Value;
            try
            {
                if (isVisible)
                {
                    ISessionService iSessionService = IServiceHelper.GetService<ISessionService>();
                    // Session mode All shows one whole-session video per session. Other modes show
                    // one per selected lap plus one per selected ideal lap. AddPlayer returns the
                    // existing player for a key already shown, so a repeated show adds nothing
                    // twice.
                    if (iGeneralSettingsModel.SessionMode == SessionMode.All)
                    {
                        AddPlayersForAllSessions(iSessionService);
                    }
                    else
                    {
                        // Get the selected laps from sessions that contain video
                        (List<ILapModel> selectedLaps, List<ILapViewModel>) selectedLapModelsAndLapViewModels = iSessionService.GetAllSelectedLapModelsAndLapViewModels();
                        (List<ILapModel>, List<ILapViewModel>) selectedIdealLapModelsAndIdealLapViewModels = iSessionService.GetAllSelectedIdealLapModelsAndIdealLapViewModels();
                        AddPlayersForSelectedLaps(selectedLapModelsAndLapViewModels, iSessionService);
                        AddPlayersForSelectedLaps(selectedIdealLapModelsAndIdealLapViewModels, iSessionService);
                    }
                }
                else
                {
                    // Hiding destroys every player instead of only hiding its view.
                    RemoveAllPlayers();
                }
            }
            finally
            {
                // The flag is cleared under the lock in finally, so an exception while adding
                // players cannot leave show/hide blocked for good.
                lock (showHideVideoLock)
                {
                    processingShowHideVideo = false;
                }
            }

        }

        /// <summary>
        /// Messaged after a SynchCompare To Reference Lap
        /// </summary>
        public void Receive(SynchTimeChangedMessage message)
        {
            // The origin text only labels the log lines written during the synch.
            SynchCompareLapVideosToReferenceLap("ReadyToSynchMessage");
        }

        #endregion

        #region Setters & Getters

        public void ObtainVideoInformation(ISessionModel iSessionModel)
        {
            // Uses the first lap's file list, or the whole-session model's list when the session
            // has no laps, with one entry per file in file order. AddPlayer indexes this list by
            // file number when it builds the combined timeline.
            iSessionModel.VideoFileInfo = (iSessionModel.LapModels.Count > 0 ? iSessionModel.LapModels.First() : iSessionModel.WholeSessionModel)
                                          .VideoFilenames
                                          .Select(GetVideoInfo)
                                          .ToList();
        }

        public void SetAspectRatio(double aspectRatio)
        {
            iVideoViewModel.AspectRatio = aspectRatio;
        }

        /// <summary>
        /// Adds a Video (FirstOrDefault) corresponding to the given LapModel to the ViewModel
        /// </summary>
        /// <param name="newCurrentCombinedTimeMilliseconds">Pass 0 to ignore, else the new current time will be set to this value</param>
        /// <returns></returns>

        public IVideoPlayerViewModel? AddPlayer(ILapModel iLapModel, ILapViewModel iLapViewModel, List<double> aviTimes, long newCurrentCombinedTimeMilliseconds = 0)
        {
            // create a new player view model; if none can be resolved, ignore this LapViewModel
            var playerViewModel = Ioc.Default.GetService<IVideoPlayerViewModel>();
            // A fresh player is taken from the container before the key check below. When the key
            // is already shown, that new instance is simply dropped.
            if (playerViewModel == null) return null;

            // The last token of the key marks the kind of player: Ideal and Multi laps play one
            // merged video, and All players play a whole session.
            bool isIdeal = iLapViewModel.Key.EndsWithToken("|Ideal", StringComparison.InvariantCultureIgnoreCase);
            bool isMulti = iLapViewModel.Key.EndsWithToken("|Multi", StringComparison.InvariantCultureIgnoreCase);

            // find if there is an existing matching ISessionViewModel in iVideoViewModel
            IVideoPlayerViewModel? matchingViewModel = iVideoViewModel.Players.FirstOrDefault(p => string.Equals(p.Key, iLapViewModel.Key));

            // There is one player per key. An existing player is returned unchanged, and
            // newCurrentCombinedTimeMilliseconds is ignored for it.
            if (matchingViewModel is not null) return matchingViewModel;

            // configure the ILapModel and ILapViewModel to the playerViewModel
            playerViewModel.Key = iLapViewModel.Key;
            playerViewModel.Colour = new SolidColorBrush(iLapViewModel.DisplayColour);
            playerViewModel.DisplayText = playerViewModel.DisplayName = iLapViewModel.DisplayName;
            int lapSampleCount = iLapModel.SampleModels.Count;

            // Without samples there is no start or end with which to place the lap on the video
            // timeline.
            if (lapSampleCount == 0)
            {
                RLLogger.GetLogger().LogMessage($"Lap has no sample data: LapId={iLapModel.LapNumber}");
                return null;
            }

            ISampleModel[] startAndEndSamples = new[] { iLapModel.SampleModels[0], iLapModel.SampleModels[^1] };

            // File_Number of the first and last samples picks the video files the lap spans.
            // Time_Elapsed of the first sample, clamped to zero, is the start within StartFile; an
            // undefined (minimum) value stays long.MinValue so the whole-video fallback below runs.
            playerViewModel.StartFile = (int)startAndEndSamples[0].GetChannelValue(VBoxChannel.File_Number);
            double startElapsed = startAndEndSamples[0].GetChannelValue(VBoxChannel.Time_Elapsed);
            playerViewModel.StartTimeMilliseconds = startElapsed <= long.MinValue ? long.MinValue : (long)Math.Max(startElapsed, 0);
            playerViewModel.EndFile = (int)startAndEndSamples[^1].GetChannelValue(VBoxChannel.File_Number);

            // In Lap mode the end is the last sample's Time_Elapsed. In other modes it is the lap
            // duration in seconds times 1000, rounded by Convert.ToInt64, so 92.3456 s gives 92346
            // ms. The exception is a start of long.MinValue, in which case the end gets that same
            // value.
            playerViewModel.EndTimeMilliseconds = (iGeneralSettingsModel.SessionMode == SessionMode.Laps) switch
            {
                true => (long)startAndEndSamples[^1].GetChannelValue(VBoxChannel.Time_Elapsed),
                false => playerViewModel.StartTimeMilliseconds == long.MinValue
                        ? playerViewModel.EndTimeMilliseconds = long.MinValue
                        : Convert.ToInt64(iLapModel.Duration * 1000.0)
            };

            // All four values at their minimum mark a lap that has no file range of its own but
            // should still get a player.
            bool noValidRangeButPartOfMapping = playerViewModel != null
                                                && playerViewModel.StartFile == int.MinValue
                                                && playerViewModel.EndFile == int.MinValue
                                                && playerViewModel.StartTimeMilliseconds == long.MinValue
                                                && playerViewModel.EndTimeMilliseconds == long.MinValue;
            // if the lap has not video files and is not part of a mapping session then return
            if (!isIdeal && !isMulti && aviTimes.Count < 1 && !noValidRangeButPartOfMapping) return null;

            //if the session has video but SessionMode==ALL then files never changes (assumed)
            if (noValidRangeButPartOfMapping)
            {
                // Builds a one-file timeline at index 1 with a zero offset, so the combined range
                // runs from 0 to the lap duration. Example: a 90 s duration gives
                // CombinedAviEndTimes [0, 90000], CombinedStart 0 + 0 + 0 = 0 and CombinedEnd 0 +
                // 0 + 90000 = 90000.
                playerViewModel.StartFile = 1;
                playerViewModel.EndFile = 1;
                playerViewModel.StartTimeMilliseconds = 0;
                playerViewModel.EndTimeMilliseconds = Convert.ToInt64(iLapModel.Duration * 1000.0);
                playerViewModel.AviStartTimesMilliseconds = [-1, 0];
                playerViewModel.CombinedAviEndTimesMilliseconds = [0, playerViewModel.EndTimeMilliseconds];
            }
            else
            {
                // The session's per-file start offsets are copied, so later changes to this
                // player's list do not touch the caller's list.
                playerViewModel.AviStartTimesMilliseconds = aviTimes.ToList();

                (ISessionModel? sessionModel, ILapModel? laptModel) = IServiceHelper.GetService<ISessionService>().GetSessionModelAndLapModelMatchingKey(playerViewModel.Key);

                // A key that does not resolve to both a session and a lap yields no player.
                if (sessionModel is null || laptModel is null) return null;

                if (isIdeal || isMulti)
                {
                    // A merged video that is still the placeholder is swapped for the generated
                    // file once that file exists on disk. Its info replaces slot 0 of the
                    // session's file info, and the player is pinned to file 0.
                    string idealVideoFilename = GetExpectedVideoFilename(sessionModel, isIdeal);
                    if (string.Equals(iLapModel.VideoFilenames[0], ChannelNameResolver.IdealPlaceholderPath) &&
                        File.Exists(idealVideoFilename))
                    {
                        iLapModel.VideoFilenames[0] = idealVideoFilename;
                        sessionModel.VideoFileInfo[0] = GetVideoInfo(idealVideoFilename);
                        playerViewModel.StartFile = 0;
                        playerViewModel.CurrentFile = 0;
                        playerViewModel.EndFile = 0;
                    }
                }

                // Each entry is the running total of file durations plus start offsets up to and
                // including that file. Example: durations of 60000 and 45000 ms with offsets 0 and
                // 2000 give [60000, 107000]. The session's VideoFileInfo needs at least as many
                // entries as there are offsets.
                double flatAbsoluteTimeMilliseconds = 0;
                for (int aviIndex = 0; aviIndex < playerViewModel.AviStartTimesMilliseconds.Count; aviIndex++)
                {
                    flatAbsoluteTimeMilliseconds += sessionModel.VideoFileInfo[aviIndex].Duration;
                    flatAbsoluteTimeMilliseconds += playerViewModel.AviStartTimesMilliseconds[aviIndex];
                    playerViewModel.CombinedAviEndTimesMilliseconds.Add(flatAbsoluteTimeMilliseconds);
                }
            }

            // Whole-session players span from 0 to the end of their last file.
            if (playerViewModel.Key.EndsWithToken("|All", StringComparison.InvariantCultureIgnoreCase))
            {
                playerViewModel.CombinedStartTimeMilliseconds = 0;
                playerViewModel.CombinedEndTimeMilliseconds = (long)playerViewModel.CombinedAviEndTimesMilliseconds[playerViewModel.EndFile];
                playerViewModel.CombinedCurrentTimeMilliseconds = newCurrentCombinedTimeMilliseconds > 0 ? newCurrentCombinedTimeMilliseconds : playerViewModel.CombinedStartTimeMilliseconds;
            }
            else
            {
                // Other players start at the end of the file before StartFile, plus StartFile's
                // offset, plus the start within the file. Example with the totals above: StartFile
                // 1 and StartTimeMilliseconds 15000 give 60000 + 2000 + 15000 = 77000. The end is
                // built the same way from EndFile and EndTimeMilliseconds.
                playerViewModel.CombinedStartTimeMilliseconds = (playerViewModel.StartFile > 0 ? (long)playerViewModel.CombinedAviEndTimesMilliseconds[Math.Max(0, playerViewModel.StartFile - 1)] : 0)
                                                                  + (long)playerViewModel.AviStartTimesMilliseconds[playerViewModel.StartFile]
                                                                  + playerViewModel.StartTimeMilliseconds;

                playerViewModel.CombinedEndTimeMilliseconds = (playerViewModel.EndFile > 0 ? (long)playerViewModel.CombinedAviEndTimesMilliseconds[Math.Max(0, playerViewModel.EndFile - 1)] : 0)
                                                                + (long)playerViewModel.AviStartTimesMilliseconds[playerViewModel.EndFile]
                                                                + playerViewModel.EndTimeMilliseconds;

                // Zero or a negative value leaves the player at its combined start.
                playerViewModel.CombinedCurrentTimeMilliseconds = newCurrentCombinedTimeMilliseconds > 0 ? newCurrentCombinedTimeMilliseconds : playerViewModel.CombinedStartTimeMilliseconds;
            }

            ConsoleLogger.Log("VideoSvc.AddPlayer", playerViewModel.Key,
                $"startFile={playerViewModel.StartFile} endFile={playerViewModel.EndFile} startTime={playerViewModel.StartTimeMilliseconds}ms endTime={playerViewModel.EndTimeMilliseconds}ms " +
                $"combinedStart={playerViewModel.CombinedStartTimeMilliseconds}ms combinedEnd={playerViewModel.CombinedEndTimeMilliseconds}ms combinedCurrent={playerViewModel.CombinedCurrentTimeMilliseconds}ms " +
                $"aviStartTimes=[{string.Join(",", playerViewModel.AviStartTimesMilliseconds)}] combinedAviEndTimes=[{string.Join(",", playerViewModel.CombinedAviEndTimesMilliseconds)}] " +
                $"videoFiles={iLapModel.VideoFilenames.Count}");

            // The add runs on the UI thread and is not awaited, so the returned player may not be
            // in Players yet when the caller continues.
            _ = InvokeOnUiThreadAsync(() => { iVideoViewModel.Players.Add(playerViewModel); });

            return playerViewModel;
        }

        /// <summary>
        /// Expected on-disk path of the merged video for a session. Reads the session's filename stem
        /// and the current destination settings.
        /// </summary>
        public string GetExpectedVideoFilename(ISessionModel iSessionModel, bool isIdeal)
        {
            // With no sessions loaded there is no name to build, so an empty path is returned.
            if (iSessionsModel.SessionModels.Count < 1)
                return string.Empty;

            //Create unique filenames for using the session files order index in SessionsModel, avoiding filename duplication
            int? iSessionModelIndex = isIdeal && iSessionModel is not null ? iSessionsModel.SessionModels.IndexOf(iSessionModel) : null;

            // Only ideal requests pass the session's index into the title and the extra text,
            // which gives each session's ideal video its own name; Multi requests pass null. The
            // directory comes from the session key, read as a file path.
            string fileTitle = IVideoGenerationService.GetFileTitles(iSessionModelIndex, iSessionsModel);
            string? sessionDir = Path.GetDirectoryName(iSessionModel?.Key);
            string circuitName = IVideoGenerationService.SanitiseCircuitName(iSessionsModel.CurrentCircuit?.Name ?? string.Empty);
            string additionalText = IVideoGenerationService.GetAdditionalText(iSessionsModel, iSessionModelIndex);

            return IVideoGenerationService.GetDestinationVideoPath(
                sessionDir ?? string.Empty, fileTitle, circuitName,
                iGeneralSettingsModel.SectorGenerationMode, iGeneralSettingsModel.NumberOfSectors, additionalText);
        }

        public void RemoveSession(string sessionKey)
        {
            // Player keys for a session start with the session key followed by a bar. Collecting
            // the keys first lets RemovePlayer change Players without disturbing the query.
            List<string> playersKeys = iVideoViewModel.Players
                                                      .Where(p => p.Key.StartsWith($"{sessionKey}|"))
                                                      .Select(p => p.Key)
                                                      .ToList();

            foreach (var playerKey in playersKeys)
            {
                RemovePlayer(playerKey);
            }
        }

        public void RemovePlayer(string key)
        {
            List<IVideoPlayerViewModel> viewModels =
                iVideoViewModel.Players.Where(p => string.Equals(key, p.Key)).ToList();

            if (viewModels.Count == 0) return;

            foreach (var playerViewModel in viewModels)
            {
                RemovePlayer(playerViewModel);
            }

            // Once the last player is gone there is nothing left to drive playback, so
            // ControllingPlayer is cleared.
            if (!iVideoViewModel.Players.Any())
            {
                iVideoViewModel.ControllingPlayer = null;
            }
        }

        public void RemoveAllPlayers()
        {
            // The method group resolves to the private per-instance overload, which does not clear
            // ControllingPlayer, so it is cleared here as the key overload does.
            iVideoViewModel.Players.ToList().ForEach(RemovePlayer);
            iVideoViewModel.ControllingPlayer = null;
        }

        private void RemovePlayer(IVideoPlayerViewModel videoPlayerViewModel)
        {
            // Resetting the stop position to zero makes the next PlayerStateChanged fall back to
            // the new controlling player's start.
            if (videoPlayerViewModel.IsControllingPlayer)
            {
                iVideoViewModel.CurrentStopPosition = decimal.Zero;
            }

            // Destroy runs while the player is still in the collection, and the removal follows.
            videoPlayerViewModel.Destroy();
            iVideoViewModel.Players.Remove(videoPlayerViewModel);
        }

        public void ApplyLapColoursToPlayers(List<ILapViewModel> selectedLaps)
        {
            foreach (var selectedLap in selectedLaps)
            {
                // Laps with no player shown are skipped, and each match gets a new brush.
                IVideoPlayerViewModel? player = iVideoViewModel.Players.FirstOrDefault(p => string.Equals(p.Key, selectedLap.Key));

                if (player != null)
                {
                    player.Colour = new SolidColorBrush(selectedLap.DisplayColour);
                }
            }
        }

        public async void InstantiateMediaPlayer(IVideoPlayerViewModel iVideoPlayerViewModel, ILapModel iLapModel, FrameworkElement control)
        {
            try
            {
                // The per-file media list is built first, because the current file chosen below
                // indexes into it.
                iVideoPlayerViewModel.MediaFiles = GetMediaMetadataForLap(iLapModel, iVideoPlayerViewModel);

                ISessionService iSessionService = IServiceHelper.GetService<ISessionService>();
                ILapViewModel iLapViewModel = iSessionService.GetLapViewModel(iLapModel.Key);

                // The shared LibVLC instance must be ready before any player is created.
                await IServiceHelper.GetService<BackgroundLibVLC>().EnsureInitializedAsync();

                // This runs off the UI thread. Only creating the player is marshalled back to the
                // UI thread, while binding and initialising are awaited from here.
                await Task.Run(async () =>
                {
                    // The media player is created on the UI thread
                    await InvokeOnUiThreadAsync(() =>
                    {
                        try
                        {
                            // Ideal and multi laps have a single merged video file
                            if (iLapViewModel != null && (iLapViewModel.IsIdealLap || iLapViewModel.IsMultiLap))
                            {
                                // Merged videos always use file 0, whatever the lap samples say.
                                iVideoPlayerViewModel.CurrentFile = 0;
                                iVideoPlayerViewModel.StartFile = 0;
                                iVideoPlayerViewModel.EndFile = 0;
                            }
                            else
                            {
                                // Other laps open the file that holds their combined current time.
                                iVideoPlayerViewModel.CurrentFile = GetFileNameForAbsoluteTime(iVideoPlayerViewModel, iVideoPlayerViewModel.CombinedCurrentTimeMilliseconds);
                            }

                            MediaMetadata iMediaMetadata = iVideoPlayerViewModel.MediaFiles[iVideoPlayerViewModel.CurrentFile];
                            bool videoDisplayTextEnabled = iGeneralSettingsModel.VideoDisplayTextEnabled;

                            // The marquee flag and the overlay state are read from the settings
                            // when the player is created, and the display text starts empty.
                            iVideoPlayerViewModel.MediaPlayer = new VLCMediaPlayer(iMediaMetadata, iGeneralSettingsModel.ShowLapNameOnMarquee, string.Empty, iGeneralSettingsModel, videoDisplayTextEnabled);
                        }
                        catch (Exception ex)
                        {
                            RLLogger.GetLogger().LogException(ex, false);
                        }
                    });

                    try
                    {
                        // A failure above leaves MediaPlayer null, and then nothing more is done.
                        IMediaPlayer? mediaPlayer = iVideoPlayerViewModel.MediaPlayer;
                        if (mediaPlayer is null) return;

                        mediaPlayer.Control = control;
                        // Waits up to 2 s for the view to bind to the new player before
                        // initialising it. On timeout the wait only logs, and initialisation goes
                        // ahead.
                        await WaitForVideoViewBindingAsync(control, mediaPlayer, TimeSpan.FromMilliseconds(2000));

                        // MediaPlayer is read again after the wait and null-checked, since it may
                        // no longer hold the player created above.
                        mediaPlayer = iVideoPlayerViewModel.MediaPlayer;
                        if (mediaPlayer is null) return;

                        await mediaPlayer.InitialiseAsync(iVideoPlayerViewModel);
                        // Listeners are notified only after the player has been initialised.
                        Messenger.Send(VideoPlayerChangedMessage.Create(iVideoPlayerViewModel));
                    }
                    catch (Exception ex)
                    {
                        RLLogger.GetLogger().LogException(ex, false);
                    }
                });


            }
            catch (Exception ex)
            {
                RLLogger.GetLogger().LogException(ex, false);
            }
        }

        /// <summary>
        /// Build the ordered media-file metadata for a session's AVI sequence.
        /// </summary>
        private List<MediaMetadata> GetMediaMetadataForLap(ILapModel iLapModel, IVideoPlayerViewModel iVideoPlayerViewModel)
        {
            ISessionModel iSessionModel = IServiceHelper.GetService<ISessionService>().GetSessionModelAndLapModelMatchingKey(iLapModel.Key).Item1;

            // The array has a slot for each file offset, but only StartFile to EndFile are filled.
            // The other slots stay null, which is why lookups elsewhere guard against null
            // entries.
            MediaMetadata[] mediaFiles = new MediaMetadata[iVideoPlayerViewModel.AviStartTimesMilliseconds.Count];

            for (int i = iVideoPlayerViewModel.StartFile; i <= iVideoPlayerViewModel.EndFile; i++)
            {
                // Without a session, the file gets a blank VideoFileInfo. VideoFilenames must have
                // an entry for every index in the range.
                IVideoFileInfo iVideoFileInfo = iSessionModel != null ? iSessionModel.VideoFileInfo[i] : new VideoFileInfo();
                mediaFiles[i] = new MediaMetadata(iLapModel.Key, iLapModel.VideoFilenames[i], iVideoFileInfo);
            }

            return mediaFiles.ToList();
        }

        /// <summary>
        /// Reads the frame size, frame rate and duration of a video file from its shell properties.
        /// Falls back to 1920x1080 at 30 fps when the properties cannot be read.
        /// </summary>
        public IVideoFileInfo GetVideoInfo(string videoPath)
        {
            VideoFileInfo videoFileInfo = new VideoFileInfo();

            // A missing file returns the empty info instead of the defaults below.
            if (!File.Exists(videoPath))
            {
                return IVideoFileInfo.Empty();
            }

            uint? frameHeight = null;
            uint? frameWidth = null;
            uint? frameRate = null;
            ulong? duration = null;

            try
            {
                var properties = ShellFile.FromFilePath(videoPath).Properties.System;
                frameHeight = properties.Video.FrameHeight.Value;
                frameWidth = properties.Video.FrameWidth.Value;
                frameRate = properties.Video.FrameRate.Value;
                duration = properties.Media.Duration.Value;
            }
            catch (Exception)
            {
                // If reading fails, the size becomes 1920x1080 even if part of it had been read. A
                // frame rate or duration not read before the failure falls back in the finally
                // block.
                frameWidth = 1920;
                frameHeight = 1080;
            }
            finally
            {
                // Duration is in 100 ns units and the frame rate in frames per 1000 seconds
                videoFileInfo.Duration = duration.HasValue ? Convert.ToUInt64(duration) * 0.0001 : 0;
                videoFileInfo.Height = Convert.ToInt32(frameHeight);
                // Convert.ToInt32 above turns a null size into 0. Example: a shell frame rate of
                // 29970 gives 29.97, rounded up to 30 fps, and a duration of 600000000 gives 60000
                // ms.
                videoFileInfo.FramesPerSecond = (int)Math.Ceiling(frameRate.HasValue ? Convert.ToUInt32(frameRate) * 0.001 : 30);
                videoFileInfo.Width = Convert.ToInt32(frameWidth);

                // These two frame sizes are given fixed display dimensions, and all other sizes
                // pass through unchanged.
                if (videoFileInfo.Width == 720 && videoFileInfo.Height == 576)
                {
                    videoFileInfo.Width = 785;
                }

                if (videoFileInfo.Width == 720 && videoFileInfo.Height == 480)
                {
                    videoFileInfo.Height = 528;
                }
            }

            return videoFileInfo;
        }

        /// <summary>
        /// Compute the playback-tick interval for a session from its sample interval.
        /// Falls back to 100 ms when the session model isn't available.
        /// </summary>
        public double GetPlaybackTimerIntervalMilliseconds(string playerKey)
        {
            var sessionModel = IServiceHelper.GetService<ISessionService>()
                                              .GetSessionModelAndLapModelMatchingKey(playerKey).Item1;
            // SampleInterval is in seconds, so a 0.05 s interval gives 50 ms ticks, one per
            // sample. A missing session or a non-positive interval falls back to 100 ms.
            double interval = (sessionModel == null ) ? 100.0 : sessionModel.SampleInterval * 1000;
            return interval > 0 ? interval : 100.0;
        }

        private void StartPlaybackTimer()
        {
            IVideoPlayerViewModel iVideoPlayerViewModel = iVideoViewModel.ControllingPlayer;

            // There is nothing to drive without a controlling player that has a media player.
            if (iVideoPlayerViewModel?.MediaPlayer is null)
            {
                return;
            }

            // Don't start the timer if the controlling video has already reached its end
            if (iVideoPlayerViewModel.CombinedCurrentTimeMilliseconds >= iVideoPlayerViewModel.CombinedEndTimeMilliseconds)
            {
                ConsoleLogger.Log("VideoSvc.Timer", iVideoPlayerViewModel.Key,
                    $"refusing to start (end of media): combinedCurrent={iVideoPlayerViewModel.CombinedCurrentTimeMilliseconds}ms >= combinedEnd={iVideoPlayerViewModel.CombinedEndTimeMilliseconds}ms");
                return;
            }

            // The baseline is stored as a tick count in LastPlayerVmTimeMilliseconds, and the
            // elapsed handler subtracts it from each signal time.
            long iPlayerVmTimeMilliseconds = DateTime.Now.Ticks;
            iVideoViewModel.LastPlayerVmTimeMilliseconds = iPlayerVmTimeMilliseconds;
            iVideoViewModel.PlaybackTimer.Interval = GetPlaybackTimerIntervalMilliseconds(iVideoPlayerViewModel.Key);

            // Removing the handler before adding it keeps exactly one subscription, however often
            // the timer is started.
            iVideoViewModel.PlaybackTimer.Elapsed -= OnPlaybackTimerElapsed;
            iVideoViewModel.PlaybackTimer.Elapsed += OnPlaybackTimerElapsed;

            iVideoViewModel.PlaybackTimer.Start();
        }

        private void StopPlaybackTimer()
        {
            // Unsubscribing pairs with the subscription made in StartPlaybackTimer.
            iVideoViewModel.PlaybackTimer.Stop();
            iVideoViewModel.PlaybackTimer.Elapsed -= OnPlaybackTimerElapsed;
        }

        private async void OnPlaybackTimerElapsed(object? sender, ElapsedEventArgs e)
        {
            try
            {
                if (iVideoViewModel.ControllingPlayer is not null)
                {
                    IVideoPlayerViewModel iVideoPlayerViewModel = iVideoViewModel.ControllingPlayer;

                    // A pause made elsewhere ends the timing here, and the compare videos are
                    // brought in line with the paused position.
                    if (iVideoPlayerViewModel.State == PlayerState.Paused)
                    {
                        StopPlaybackTimer();
                        SynchCompareLapVideosToReferenceLap("PlaybackTimer.Paused");
                        return;
                    }

                    // Ticks are 100 ns, so multiplying by 0.0001 gives milliseconds. Example:
                    // 1,000,000 ticks since the last signal is 100 ms, and at playback speed 2 the
                    // combined time moves on by 200 ms.
                    decimal msDelta = (e.SignalTime.Ticks - iVideoViewModel.LastPlayerVmTimeMilliseconds) * 0.0001m;
                    iVideoViewModel.LastPlayerVmTimeMilliseconds = DateTime.Now.Ticks;

                    // The clock, not the media player, advances the combined time, and
                    // Convert.ToInt64 rounds it to the nearest millisecond.
                    iVideoPlayerViewModel.CombinedCurrentTimeMilliseconds += Convert.ToInt64(msDelta * (decimal)iVideoViewModel.PlaybackSpeed.Value);

                    long iPlayerCurrentTimeMilliseconds = iVideoPlayerViewModel.CurrentTimeMilliseconds;

                    // Whole-session players report cursor time from their own start offset,
                    // clamped at zero.
                    if (iVideoPlayerViewModel.Key.EndsWithToken("|All", StringComparison.InvariantCultureIgnoreCase))
                    {
                        iPlayerCurrentTimeMilliseconds = Math.Max(0, iPlayerCurrentTimeMilliseconds - iVideoPlayerViewModel.StartTimeMilliseconds);
                    }

                    decimal iPlayerCurrentTimeSeconds = iPlayerCurrentTimeMilliseconds * 0.001m;

                    await iGraphService.SetControllingPlayerCursorPosition(iPlayerCurrentTimeSeconds);
                    await iMapService.SetControllingPlayerCursorPositionAsync(iPlayerCurrentTimeSeconds);

                    // Once the clock has passed the end of the media, pause the videos
                    if (iVideoPlayerViewModel.CombinedCurrentTimeMilliseconds > iVideoPlayerViewModel.CombinedEndTimeMilliseconds)
                    {
                        ConsoleLogger.Log("VideoSvc.Timer", iVideoPlayerViewModel.Key,
                            $"auto-pause (end of media): combinedCurrent={iVideoPlayerViewModel.CombinedCurrentTimeMilliseconds}ms > combinedEnd={iVideoPlayerViewModel.CombinedEndTimeMilliseconds}ms endFile={iVideoPlayerViewModel.EndFile} currentFile={iVideoPlayerViewModel.CurrentFile}");
                        // The auto-pause goes through HandleChangePlayerState, which drops it if a
                        // state change is already in progress. Otherwise it pauses every player
                        // and stops this timer.
                        await HandleChangePlayerState(PlayerStateChangeMessage.Create(PlayerState.Paused));
                    }
                }
            }
            catch (Exception ex)
            {
                RLLogger.GetLogger().LogException(ex, false);
            }
        }

        /// <summary>
        /// Applies the requested player state to all players, driven by the controlling player.
        /// If the players do not all reach the requested state within a second, they are paused.
        /// </summary>
        public async Task HandleChangePlayerState(PlayerStateChangeMessage message)
        {
            // Only one state change runs at a time. A request made while one is running returns at
            // once and sends no PlayerStateChanged; this includes the pause that
            // SetControllingPlayer asks for below.
            if (iVideoViewModel.IsUpdatingPlayerState)
            {
                return;
            }
            iVideoViewModel.IsUpdatingPlayerState = true;

            PlayerState requestedState = message.Value;
            bool stateChangeCompleted = false;
            try
            {
                if (iVideoViewModel.ControllingPlayer is null)
                {
                    return;
                }

                IVideoPlayerViewModel iControllingPlayerViewModel = iVideoViewModel.ControllingPlayer;
                // Re-applies the current controlling key so the player flags, ControllingPlayer
                // and the graph's controlling key agree before the change.
                await SetControllingPlayer(iControllingPlayerViewModel.Key);

                if (requestedState == PlayerState.Playing)
                {
                    // In session mode All, a play request may hand control to the video that
                    // covers the cursor.
                    iControllingPlayerViewModel = EnsureControllingPlayerCoversCursor() ?? iControllingPlayerViewModel;
                }

                // Players that are not ready cannot change state
                if (iVideoViewModel.Players.Any(x => x.State == default || x.State == PlayerState.AwaitingRestart))
                {
                    // Leaving here sends no PlayerStateChanged, so the transport buttons keep
                    // their current images.
                    return;
                }

                // Don't allow Play on a video already at the end of its media
                if (requestedState == PlayerState.Playing
                    && iControllingPlayerViewModel.CombinedCurrentTimeMilliseconds >= iControllingPlayerViewModel.CombinedEndTimeMilliseconds)
                {
                    ConsoleLogger.Log("VideoSvc.State", iControllingPlayerViewModel.Key, $"Play -> Pause (end of media): combinedCurrent={iControllingPlayerViewModel.CombinedCurrentTimeMilliseconds}ms >= combinedEnd={iControllingPlayerViewModel.CombinedEndTimeMilliseconds}ms endFile={iControllingPlayerViewModel.EndFile}");
                    // The request is downgraded to Pause, so the players, the timer and the
                    // PlayerStateChanged message all see a pause.
                    requestedState = PlayerState.Paused;
                }

                // Players are asked in turn and each request is awaited, with a snapshot so that
                // additions or removals do not break the loop.
                foreach (var iPlayerViewModel in iVideoViewModel.Players.ToList())
                {
                    await iPlayerViewModel.ManagePlayerStateChangeAsync(requestedState);
                }

                // Give the players up to a second to reach the requested state
                DateTime waitStartTime = DateTime.Now;
                // Polls every 200 ms and stops once all players are in the state or about a second
                // has passed, so the wait can run slightly past one second.
                while (DateTime.Now - waitStartTime < TimeSpan.FromSeconds(1)
                       && !iVideoViewModel.Players.All(x => IsInRequestedState(x, requestedState)))
                {
                    await Task.Delay(200);
                }

                // Any player that failed to reach the requested state means all of them are paused
                if (!iVideoViewModel.Players.All(x => IsInRequestedState(x, requestedState)))
                {
                    // If any player did not get there, every player is put back to Paused, and the
                    // timer is then stopped below.
                    requestedState = PlayerState.Paused;

                    foreach (var iPlayerViewModel in iVideoViewModel.Players.ToList())
                    {
                        await iPlayerViewModel.ManagePlayerStateChangeAsync(requestedState);
                    }
                }

                // Stopped and Paused are handled alike here; the PlayerStateChanged handler is
                // what tells them apart.
                switch (requestedState)
                {
                    case PlayerState.Playing:
                        StartPlaybackTimer();
                        iVideoViewModel.IsPlaying = true;
                        break;
                    case PlayerState.Paused:
                    case PlayerState.Stopped:
                        StopPlaybackTimer();
                        iVideoViewModel.IsPlaying = false;
                        break;
                }

                stateChangeCompleted = true;
            }
            finally
            {
                iVideoViewModel.IsUpdatingPlayerState = false;

                // The message is sent only when the change ran to the end. Early returns and
                // exceptions send nothing.
                if (stateChangeCompleted)
                {
                    IServiceHelper.Send(PlayerStateChangedMessage2.Create(requestedState));
                }
            }
        }

        /// <summary>
        /// Changes the controlling player
        /// </summary>
        /// <param name="lapKey"></param>
        public async Task SetControllingPlayer(string lapKey)
        {
            // Before determining the primary Player, pause it
            await HandleChangePlayerState(PlayerStateChangeMessage.Create(PlayerState.Paused));

            // Keys are matched case-sensitively, and every other player has its flag cleared.
            List<IVideoPlayerViewModel> listPlayers = iVideoViewModel.Players.ToList();

            foreach (IVideoPlayerViewModel iVideoPlayerViewModel in listPlayers)
            {
                iVideoPlayerViewModel.IsControllingPlayer = string.Equals(iVideoPlayerViewModel.Key, lapKey);
            }

            if (!listPlayers.Any(p => p.IsControllingPlayer))
            {
                // If the selected key wasn't found in Players, prefer the reference lap
                // as the controlling player; if the reference isn't loaded either,
                // fall through to the first available.
                var referenceLapKey = IServiceHelper.GetService<ISessionService>()
                                                     .GetReferenceLapModelAndViewModel().Item1?.Key;
                var fallback = listPlayers.FirstOrDefault(p => string.Equals(p.Key, referenceLapKey))
                               ?? listPlayers.FirstOrDefault();
                if (fallback != null)
                {
                    fallback.IsControllingPlayer = true;
                }
            }

            // ControllingPlayer stays null only when Players is empty.
            iVideoViewModel.ControllingPlayer = listPlayers.FirstOrDefault(p => p.IsControllingPlayer);

            ILapModel referenceLapModel = IServiceHelper.GetService<ISessionService>().GetReferenceLapModelAndViewModel().Item1;
            IGraphViewModel iGraphViewModel = IServiceHelper.GetService<IGraphViewModel>();
            // The graph follows the reference lap's key whenever one exists, even if another
            // player controls playback. Otherwise it uses the controlling player's key, or an
            // empty string.
            iGraphViewModel.ControllingPlayerKey = referenceLapModel?.Key ?? iVideoViewModel.ControllingPlayer?.Key ?? string.Empty;
        }

        /// <summary>
        /// In Session mode All, makes the video whose range covers the graph cursor the controlling player.
        /// Returns the (possibly new) controlling player.
        /// </summary>
        public IVideoPlayerViewModel? EnsureControllingPlayerCoversCursor()
        {
            IVideoPlayerViewModel? controlling = iVideoViewModel.ControllingPlayer;
            if (controlling == null) return null;
            // Outside session mode All the controlling player is never changed here.
            if (iGeneralSettingsModel.SessionMode != SessionMode.All) return controlling;

            double cursorValue = IServiceHelper.GetService<IGraphViewModel>().CursorValue;
            // A NaN cursor has no position to cover.
            if (double.IsNaN(cursorValue)) return controlling;

            List<IVideoPlayerViewModel> allModelsPlayers = iVideoViewModel.Players
                .Where(p => p.Key.EndsWithToken("|All", StringComparison.InvariantCultureIgnoreCase))
                .ToList();

            // There's no overlap to resolve with only one video loaded
            if (allModelsPlayers.Count < 2) return controlling;

            // Re-derive each video's combined current time from the cursor
            foreach (IVideoPlayerViewModel player in allModelsPlayers)
            {
                // Every whole-session player's combined current time is overwritten from the
                // cursor, even when control does not change.
                player.CombinedCurrentTimeMilliseconds = SessionVideoCoverage.CursorToCombinedTime(cursorValue, player.CombinedStartTimeMilliseconds, player.StartTimeMilliseconds);
            }

            (ILapModel referenceLapModel, ILapViewModel _) = IServiceHelper.GetService<ISessionService>().GetReferenceLapModelAndViewModel();
            // The index is -1 when the reference lap has no whole-session player. It goes to the
            // selection together with each player's current and end times.
            int referenceIndex = allModelsPlayers.FindIndex(p => string.Equals(p.Key, referenceLapModel?.Key));

            int controllingIndex = SessionVideoCoverage.SelectControllingIndex(
                [.. allModelsPlayers.Select(p => (p.CombinedCurrentTimeMilliseconds, p.CombinedEndTimeMilliseconds))],
                referenceIndex);

            if (controllingIndex < 0)
            {
                // Cursor is in a gap not covered by any player
                ConsoleLogger.Log("VideoSvc.Coverage", controlling.Key,
                    $"cursor={cursorValue:F3}s covered by no session: [{string.Join(" | ", allModelsPlayers.Select(p => $"{ConsoleLogger.ShortKey(p.Key)} current={p.CombinedCurrentTimeMilliseconds}ms end={p.CombinedEndTimeMilliseconds}ms"))}]");
                return controlling;
            }

            IVideoPlayerViewModel newControlling = allModelsPlayers[controllingIndex];
            // The same player was chosen, so there is nothing to flip.
            if (ReferenceEquals(newControlling, controlling)) return controlling;

            ConsoleLogger.Log("VideoSvc.Coverage", controlling.Key,
                $"cursor={cursorValue:F3}s not covered (end={controlling.CombinedEndTimeMilliseconds}ms) -> controlling player becomes '{newControlling.Key}' (end={newControlling.CombinedEndTimeMilliseconds}ms)");

            // Flip flags so that exactly one player is the controlling player
            foreach (var p in iVideoViewModel.Players.ToList())
            {
                // All players, not only the whole-session ones, are updated, so exactly one
                // carries the flag.
                p.IsControllingPlayer = ReferenceEquals(p, newControlling);
            }
            iVideoViewModel.ControllingPlayer = newControlling;
            return newControlling;
        }

        public void SeekPlayer(IVideoPlayerViewModel iVideoPlayerViewModel, long timeInCombinedMilliseconds, int aviFileIndex = 0, bool immediate = false)
        {
            try
            {
                ConsoleLogger.Log("VideoSvc.Seek", iVideoPlayerViewModel.Key,
                    $"enter target={timeInCombinedMilliseconds}ms aviFileIndex={aviFileIndex} state={iVideoPlayerViewModel.State} isCtl={iVideoPlayerViewModel.IsControllingPlayer} immediate={immediate}");

                // Seeking while playing is skipped
                if (iVideoPlayerViewModel.State == PlayerState.Playing)
                {
                    ConsoleLogger.Log("VideoSvc.Seek", iVideoPlayerViewModel.Key, "skip: state=Playing");
                    return;
                }

                // A positive file index means the caller already knows the file, and the time is
                // then treated as part of a multi-file video. Zero asks for the file to be worked
                // out from the time.
                bool isPartOfMultiAVIVideo = aviFileIndex > 0;

                if (iVideoPlayerViewModel.MediaPlayer == null)
                {
                    ConsoleLogger.Log("VideoSvc.Seek", iVideoPlayerViewModel.Key, "skip: no MediaPlayer");
                    return;
                }

                if (!isPartOfMultiAVIVideo)
                {
                    // Merged videos have one file, so they use file 0. Other players look up the
                    // file whose combined range holds the time.
                    if (iVideoPlayerViewModel.Key.EndsWithToken("|Ideal", StringComparison.InvariantCultureIgnoreCase)
                        || iVideoPlayerViewModel.Key.EndsWithToken("|Multi", StringComparison.InvariantCultureIgnoreCase))
                    {
                        aviFileIndex = 0;
                    }
                    else
                    {
                        aviFileIndex = GetFileNameForAbsoluteTime(iVideoPlayerViewModel, timeInCombinedMilliseconds);
                    }
                }

                if (iVideoPlayerViewModel.MediaPlayer == null)
                {
                    ConsoleLogger.Log("VideoSvc.Seek", iVideoPlayerViewModel.Key, "skip: MediaPlayer cleared mid-seek");
                    return;
                }

                //some cases when path's are different, and set player's location indices different
                string filePath = iVideoPlayerViewModel.MediaPlayer.Media?.Path ?? string.Empty;
                string assumed = iVideoPlayerViewModel.MediaFiles[aviFileIndex].Path;
                // Compares the loaded media with the expected file, ignoring case. On a mismatch,
                // the index becomes the first MediaFiles entry with that exact path, and unfilled
                // slots are skipped.
                bool wrongFile = !string.Equals(filePath, assumed, StringComparison.InvariantCultureIgnoreCase);
                if (wrongFile)
                {
                    aviFileIndex = iVideoPlayerViewModel.MediaFiles.FindIndex(x => x is not null && string.Equals(x.Path, assumed));
                }

                bool currentPlayerIsAll = iVideoPlayerViewModel.Key.EndsWithToken("|All", StringComparison.InvariantCultureIgnoreCase);
                // Turns the combined time into a position inside the chosen file, using the
                // offsets and running totals that AddPlayer built.
                long newPlayerPlaybackTimeMilliseconds = VideoTimeMapping.CombinedToWithinFile(
                    timeInCombinedMilliseconds,
                    aviFileIndex,
                    iVideoPlayerViewModel.StartFile,
                    currentPlayerIsAll,
                    iVideoPlayerViewModel.AviStartTimesMilliseconds,
                    iVideoPlayerViewModel.CombinedAviEndTimesMilliseconds,
                    isPartOfMultiAVIVideo);

                // The file switch is dispatched before the time is set.
                if (wrongFile)
                {
                    ConsoleLogger.Log("VideoSvc.Seek", iVideoPlayerViewModel.Key, $"file change required -> idx={aviFileIndex} path='{Path.GetFileName(assumed)}'");
                    HandleMediaFileChange(iVideoPlayerViewModel, aviFileIndex);
                }

                // Within this class, only the PlayerStateChanged handler asks for an immediate
                // seek, and only on pause; SeekPlayer's other path uses SetTime.
                if (immediate)
                {
                    ConsoleLogger.Log("VideoSvc.Seek", iVideoPlayerViewModel.Key, $"SetTimeImmediate within-file={newPlayerPlaybackTimeMilliseconds}ms idx={aviFileIndex}");
                    iVideoPlayerViewModel.MediaPlayer.SetTimeImmediate(newPlayerPlaybackTimeMilliseconds);
                }
                else
                {
                    ConsoleLogger.Log("VideoSvc.Seek", iVideoPlayerViewModel.Key, $"SetTime within-file={newPlayerPlaybackTimeMilliseconds}ms idx={aviFileIndex}");
                    iVideoPlayerViewModel.MediaPlayer.SetTime(newPlayerPlaybackTimeMilliseconds);
                }

                // SEEK FINISHED so ensure the other players are set accordingly
                if (iVideoPlayerViewModel.IsControllingPlayer)
                {
                    ConsoleLogger.Log("VideoSvc.Seek", iVideoPlayerViewModel.Key, $"-> SynchCompareLapVideosToReferenceLap");
                    SynchCompareLapVideosToReferenceLap("SeekPlayer");
                }
            }
            catch (Exception ex)
            {
                RLLogger.GetLogger().LogException(ex, false);
            }
        }

        /// <summary>
        /// Compute the combined time of the given player's video at the graph cursor
        /// </summary>
        /// <param name="iVideoPlayerViewModel"></param>
        /// <returns>The combined time in milliseconds, or null if it cannot be computed</returns>
        private long? GetPlayerCombinedTime(IVideoPlayerViewModel iVideoPlayerViewModel)
        {
            try
            {
                ISessionService iSessionService = IServiceHelper.GetService<ISessionService>();
                IGraphViewModel iGraphViewModel = IServiceHelper.GetService<IGraphViewModel>();
                // This is resolved from the container here and shadows the field of the same name.
                IGeneralSettingsModel iGeneralSettingsModel = IServiceHelper.GetService<IGeneralSettingsModel>();

                ILapModel iLapModel = iSessionService.GetSessionModelAndLapModelMatchingKey(iVideoPlayerViewModel.Key).Item2;

                // A lap that cannot be found or has no samples gives null, and the caller then
                // keeps its current time.
                if (iLapModel is null || iLapModel.SampleModels.Count == 0) return null;

                // Session mode All always reads the cursor as time, whatever the graph shows.
                GraphMode graphMode = iGeneralSettingsModel.SessionMode == SessionMode.All ? GraphMode.Time : iGraphViewModel.GraphMode;

                // The elapsed-time channel is looked up by its localized name. The target is the
                // lap's first elapsed time plus the cursor converted to elapsed time.
                string elapsedTimeChannelName = LocalizationService.Instance["ChannelName_ElapsedTime"] ?? string.Empty;
                double sessionStartTime = iLapModel.SampleModels[0].GetChannelValue(elapsedTimeChannelName);
                double cursorElapsedTime = iGraphViewModel.CursorValueToElapsedTime(iLapModel, iGraphViewModel.CursorValue, graphMode);
                double targetElapsedTime = sessionStartTime + cursorElapsedTime;

                // Samples are strictly sorted by elapsed time within a lap,
                // so use a binary search for "last sample ≤ targetElapsedTime".
                int lo = 0;
                int hi = iLapModel.SampleModels.Count - 1;
                while (lo < hi)
                {
                    // Rounding mid up keeps lo moving when hi is lo + 1, so the loop ends, and a
                    // target before the first sample leaves lo at 0. Example: for elapsed times
                    // 100.0, 100.5, 101.0 and 101.5 with target 101.2, index 2 is tested (lo = 2),
                    // then index 3 (hi = 2), giving index 2.
                    int mid = (lo + hi + 1) >> 1;
                    if (iLapModel.SampleModels[mid].GetChannelValue(elapsedTimeChannelName) <= targetElapsedTime)
                        lo = mid;
                    else
                        hi = mid - 1;
                }

                // The offset from the lap's first sample, in ms, is added to the player's combined
                // start; in the example above that is 1000 ms past the start. The cast to long
                // then drops any fraction.
                double combinedTime = (iLapModel.SampleModels[lo].GetChannelValue(elapsedTimeChannelName) - sessionStartTime) * 1000.0
                                      + iVideoPlayerViewModel.CombinedStartTimeMilliseconds;

                if (iGeneralSettingsModel.SessionMode == SessionMode.All)
                {
                    // Whole-session players also add their start offset within the start file.
                    combinedTime += iVideoPlayerViewModel.StartTimeMilliseconds;
                }

                return (long)combinedTime;
            }
            catch (Exception ex)
            {
                RLLogger.GetLogger().LogException(ex, false);
                return null;
            }
        }

        /// <summary>
        /// Determine in which AVI the given combined time can be found so the correct file can be set when seeking.
        /// Returns the media file index for the given Combined Time (ms)
        /// </summary>
        private static int GetFileNameForAbsoluteTime(IVideoPlayerViewModel iVideoPlayerViewModel, long combinedTimeInMilliseconds)
        {
            // Compute the (flatAbsoluteTime, absoluteFileName) of every file in the player's range
            // and pick the first file ending after the given time that has a filename.
            int maxCount = Math.Max(iVideoPlayerViewModel.AviStartTimesMilliseconds.Count, iVideoPlayerViewModel.MediaFiles.Count);
            // Slots outside StartFile to EndFile keep an empty name, so the search below can never
            // choose them.
            List<(double flatAbsoluteTime, string absoluteFileName)> fileIndices =
                Enumerable.Repeat((0.0, string.Empty), maxCount).ToList();

            bool isPartOfAllModelsSession = iVideoPlayerViewModel.Key.EndsWithToken("|All", StringComparison.InvariantCultureIgnoreCase);
            double timeOffset = 0;

            for (int aviFileIndex = iVideoPlayerViewModel.StartFile; aviFileIndex <= iVideoPlayerViewModel.EndFile; aviFileIndex++)
            {
                // This is a running sum of offsets. ElementAtOrDefault gives 0, or a null path,
                // when a list is shorter than the range.
                timeOffset += iVideoPlayerViewModel.AviStartTimesMilliseconds.ElementAtOrDefault(aviFileIndex);
                double flatAbsoluteTime = iVideoPlayerViewModel.CombinedAviEndTimesMilliseconds.ElementAtOrDefault(aviFileIndex);

                if (isPartOfAllModelsSession)
                {
                    // Whole-session players are compared against totals with the accumulated
                    // offsets taken off.
                    flatAbsoluteTime -= timeOffset;
                }

                string absoluteFileName = iVideoPlayerViewModel.MediaFiles.ElementAtOrDefault(aviFileIndex)?.Path ?? string.Empty;
                fileIndices[aviFileIndex] = (flatAbsoluteTime, absoluteFileName);
            }

            // Picks the first file whose end lies after the time. Example: with ends 60000 and
            // 107000 and offsets 0 and 2000, 70000 ms gives file 1. For a whole-session player the
            // ends become 60000 and 105000, so 106000 ms matches neither and falls to the clamp
            // below, which again gives file 1.
            int idx = fileIndices.FindIndex(pair => combinedTimeInMilliseconds < pair.flatAbsoluteTime && !string.IsNullOrEmpty(pair.absoluteFileName));
            if (idx >= 0) return idx;

            // No file qualified — either the time is beyond the last file (clamp to last) or
            // fall back to StartFile.
            return combinedTimeInMilliseconds > fileIndices.LastOrDefault().flatAbsoluteTime
                ? fileIndices.Count - 1
                : iVideoPlayerViewModel.StartFile;
        }

        #endregion

        public void ChangePlaybackRate(int direction)
        {
            // If the current speed is not in the list, the index is -1: stepping down does nothing
            // and stepping up selects the first entry. At either end of the list the speed stays
            // where it is.
            int index = iVideoViewModel.AvailablePlaybackSpeeds.IndexOf(iVideoViewModel.PlaybackSpeed);

            if (direction < 0 && index > 0)
            {
                // Decrease speed
                iVideoViewModel.PlaybackSpeed = iVideoViewModel.AvailablePlaybackSpeeds[index - 1];
            }
            else if (direction > 0 && index < iVideoViewModel.AvailablePlaybackSpeeds.Count - 1)
            {
                // Increase speed
                iVideoViewModel.PlaybackSpeed = iVideoViewModel.AvailablePlaybackSpeeds[index + 1];
            }
        }

        /// <summary>
        /// fire-and-forget: for all media instances set the playback rate (calls VLC API)
        /// </summary>
        /// <param name="playbackRate"></param>
        public void SetPlaybackRate(float playbackRate)
        {
            // Runs on the thread pool and updates the players in order, awaiting each VLC call. An
            // exception stops the loop for the remaining players.
            _ = Task.Run(async () =>
                {
                    try
                    {
                        foreach (IVideoPlayerViewModel iPlayerVM in iVideoViewModel.Players.ToList())
                        {
                            // The view model keeps the rate even when no media player exists yet.
                            iPlayerVM.PlaybackRate = playbackRate;
                            if (iPlayerVM.MediaPlayer != null)
                            {
                                await iPlayerVM.MediaPlayer.SetRateAsync(playbackRate);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        RLLogger.GetLogger().LogException(ex, false);
                    }
                }
            );
        }

        public void CreateIdealLapVideo(int? sourceSessionIndex)
        {
            // Every request is queued, and only the first one starts a dispatcher; that dispatcher
            // then takes later requests from the same queue.
            lock (taskLockObject)
            {
                generationQueue.Enqueue(sourceSessionIndex);

                if (taskRunning) return;

                taskRunning = true;
                _ = Task.Run(DispatchVideoGeneration);
            }
        }

        private async Task DispatchVideoGeneration()
        {
            try
            {
                // Keep dispatching until the queue is empty
                while (TryDequeueGeneration(out int? sourceSessionIndex))
                {
                    // Settings are resolved from the container for each request.
                    IVideoGenerationSettings iVideoGenerationSettings = IServiceHelper.GetService<IVideoGenerationSettings>();

                    iVideoGenerationSettings.SessionIndex = sourceSessionIndex;
                    iVideoGenerationSettings.FfmpegPath = ChannelNameResolver.FfmpegPath;
                    iVideoGenerationSettings.SourceSessions = iSessionsModel;
                    // A null request uses the first session's file as the source path.
                    iVideoGenerationSettings.SourceVboPath = iSessionsModel.SessionModels[sourceSessionIndex.GetValueOrDefault()].Key;
                    iVideoGenerationSettings.PlaceholderVideoPath = ChannelNameResolver.IdealPlaceholderPath;

                    // For each session, the distinct video files across all its laps, and their
                    // info, are added as one list per session in session order.
                    foreach (var session in iSessionsModel.SessionModels)
                    {
                        List<string> sessionFilenames = session.LapModels.SelectMany(l => l.VideoFilenames).Distinct().ToList();
                        List<IVideoFileInfo> sessionVideoInfo = sessionFilenames.Select(GetVideoInfo).ToList();
                        iVideoGenerationSettings.SourceVideoPaths.Add(sessionFilenames);
                        iVideoGenerationSettings.SourceVideosInfoList.Add(sessionVideoInfo);
                    }

                    // The title is the first session's start-finish text, if there is any,
                    // followed by a fixed suffix.
                    string fileTitle = "v3";
                    string startFinishString = IVideoGenerationService.GetIdealLapStartFinishString(iSessionsModel.SessionModels[0], iSessionsModel);
                    if (!string.IsNullOrEmpty(startFinishString))
                        fileTitle = $"{startFinishString}-{fileTitle}";

                    //Same circuit in all files
                    List<ICircuitModel> iCircuitModels = iVideoGenerationSettings.SourceSessions.CircuitModels;
                    // Without circuits, this request is dropped and the loop moves on to the next
                    // one.
                    if (iCircuitModels.Count == 0) continue;

                    // First throws when no circuit is selected. The outer catch then ends this
                    // run, and any requests still queued wait for the next CreateIdealLapVideo
                    // call.
                    string circuitName = iCircuitModels.First(c => c.IsSelected).Name;

                    iVideoGenerationSettings.SectorType = iGeneralSettingsModel.SectorGenerationMode;
                    iVideoGenerationSettings.NumberOfSectors = iGeneralSettingsModel.NumberOfSectors;
                    iVideoGenerationSettings.AdditionalFilenameText = fileTitle;
                    iVideoGenerationSettings.CircuitName = circuitName;

                    // Generation is awaited, so requests are processed strictly one after another.
                    await IServiceHelper.GetService<IVideoGenerationService>().Generate(iVideoGenerationSettings);

                    // Re-bind the ideal video player to the generated file
                    if (sourceSessionIndex.HasValue)
                    {
                        ISessionModel iSessionModel = iSessionsModel.SessionModels[sourceSessionIndex.Value];
                        if (iSessionModel.IdealLapModel != null)
                        {
                            // The ideal lap now points at the single generated file, read back
                            // from DestinationVideoPath after Generate. A shown ideal player
                            // rebuilds its media list, and IdealLapVideoChanged is sent for it.
                            iSessionModel.IdealLapModel.VideoFilenames = Enumerable.Repeat(iVideoGenerationSettings.DestinationVideoPath, 1).ToList();
                            IVideoPlayerViewModel? idealPlayer = iVideoViewModel.Players.FirstOrDefault(p => string.Equals(p.Key, iSessionModel.IdealLapModel.Key));
                            if (idealPlayer != null)
                            {
                                idealPlayer.MediaFiles = GetMediaMetadataForLap(iSessionModel.IdealLapModel, idealPlayer);
                                IServiceHelper.Send(VideoPlayerUpdateMessage.Create(idealPlayer));
                            }
                        }
                    }
                    else if (iSessionsModel.IdealLapModel != null)
                    {
                        // A null request rebinds the ideal lap built across all sessions in the
                        // same way.
                        iSessionsModel.IdealLapModel.VideoFilenames = Enumerable.Repeat(iVideoGenerationSettings.DestinationVideoPath, 1).ToList();
                        IVideoPlayerViewModel? idealPlayer = iVideoViewModel.Players.FirstOrDefault(p => string.Equals(p.Key, iSessionsModel.IdealLapModel.Key));
                        if (idealPlayer != null)
                        {
                            idealPlayer.MediaFiles = GetMediaMetadataForLap(iSessionsModel.IdealLapModel, idealPlayer);
                            IServiceHelper.Send(VideoPlayerUpdateMessage.Create(idealPlayer));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                RLLogger.GetLogger().LogException(ex, false);
                // An exception ends this run, so the flag is cleared here and the next request
                // can start a new dispatcher; a normal end clears it in TryDequeueGeneration.
                lock (taskLockObject)
                {
                    taskRunning = false;
                }
            }
        }

        /// <summary>
        /// Dequeues under the lock, and clears taskRunning under it when the queue is empty, so a
        /// request queued while the dispatcher finishes either is taken or starts a new one.
        /// </summary>
        private bool TryDequeueGeneration(out int? sourceSessionIndex)
        {
            lock (taskLockObject)
            {
                if (generationQueue.TryDequeue(out sourceSessionIndex)) return true;

                taskRunning = false;
                return false;
            }
        }

        /// <summary>
        /// Seeks the compare lap videos to the position matching the controlling (reference) lap
        /// at the graph cursor (distance, time or alignment modes), and keeps the full screen video in step.
        /// The origin parameter is for diagnostic logging only.
        /// </summary>
        public async void SynchCompareLapVideosToReferenceLap(string origin = "?")
        {
            try
            {
                // Skip when 'ControllingPlayer' has not been set (i.e. If no selected laps available)
                if (iVideoViewModel.ControllingPlayer?.MediaPlayer is null)
                {
                    ConsoleLogger.Log("VideoSvc.Synch", null, $"skip: no controlling MediaPlayer (origin={origin})");
                    return;
                }

                ISessionService iSessionService = IServiceHelper.GetService<ISessionService>();

                IGraphViewModel iGraphViewModel = IServiceHelper.GetService<IGraphViewModel>();

                // The controlling player's lap is the reference whose cursor position the other
                // players are matched to.
                ILapModel? iCtrlLapModel = iSessionService.GetLapModel(iVideoViewModel.ControllingPlayer.Key);
                if (iCtrlLapModel == null)
                {
                    ConsoleLogger.Log("VideoSvc.Synch", iVideoViewModel.ControllingPlayer.Key, $"skip: no reference lap model (origin={origin})");
                    return;
                }
                // The cursor, expressed as a sample position in the controlling lap. Alignment
                // mode uses it directly, and it is also the fallback sample index.
                double iCtrlPositionIndex = iGraphViewModel.GetConvertedCursorValue(iCtrlLapModel);

                // If double.NaN or index is less than zero then exit
                if (double.IsNaN(iCtrlPositionIndex) || iCtrlPositionIndex < 0)
                {
                    ConsoleLogger.Log("VideoSvc.Synch", iVideoViewModel.ControllingPlayer.Key, $"skip: positionIndex={iCtrlPositionIndex} (origin={origin})");
                    return;
                }

                ConsoleLogger.Log("VideoSvc.Synch", iVideoViewModel.ControllingPlayer.Key,
                    $"origin={origin} positionIndex={iCtrlPositionIndex:F2} mode={iGraphViewModel.GraphMode} cursor={iGraphViewModel.CursorValue:F3} compareCount={iVideoViewModel.Players.Count - 1}");

                foreach (var iPlayerViewModel in iVideoViewModel.Players.ToList())
                {
                    // The controlling player is not seeked here, and players without a media
                    // player are skipped.
                    if (iPlayerViewModel.IsControllingPlayer || iPlayerViewModel.MediaPlayer is null)
                        continue;

                    // -1 marks a value that no mode found; such values are filled from the
                    // fallback sample below.
                    int iPlayerFileIndex = -1;
                    long iPlayerPlaybackTimeMilliseconds = -1;

                    ILapModel? iPlayerLapModel = iSessionService.GetLapModel(iPlayerViewModel.Key);
                    if (iPlayerLapModel == null) continue;

                    // In Lap_Length mode, the position at the cursor distance is taken one sample
                    // further on and clamped to the last sample. Dlerp then interpolates
                    // Time_Elapsed at that position, and the file comes from the sample index it
                    // returns.
                    if (iGraphViewModel.GraphMode == GraphMode.Distance)
                    {
                        // Find this lap's sample position at the cursor distance and interpolate its elapsed time
                        double playerPositionAtDistance = Math.Min(iPlayerLapModel.FindPositionAtDistance(iGraphViewModel.CursorValue) + 1,
                                                                   iPlayerLapModel.SampleModels.Count - 1);

                        (double pltime, int ptIndex, int _) =
                            Interpolators.Dlerp(iPlayerLapModel.SampleModels.GetChannelValues(VBoxChannel.Time_Elapsed).ToList(),
                                                playerPositionAtDistance);

                        if (double.IsNaN(pltime)) return;

                        // Time_Elapsed is used as the position within the file named by that
                        // sample's File_Number.
                        iPlayerPlaybackTimeMilliseconds = (long)pltime;
                        iPlayerFileIndex = (int)iPlayerLapModel.SampleModels[ptIndex].GetChannelValue(VBoxChannel.File_Number);
                    }
                    else if (iGraphViewModel.GraphMode == GraphMode.Time)
                    {
                        // Find this lap's sample position at the cursor time and interpolate its elapsed time
                        double iPlayerPositionAtTime = iPlayerLapModel.FindPositionAtTime(iGraphViewModel.CursorValue);

                        (double pltime, int ptIndex, int _) =
                            Interpolators.Dlerp(iPlayerLapModel.SampleModels.GetChannelValues(VBoxChannel.Time_Elapsed).ToList(),
                                                                iPlayerPositionAtTime);

                        if (double.IsNaN(pltime)) return;

                        iPlayerPlaybackTimeMilliseconds = (long)pltime;
                        iPlayerFileIndex = (int)iPlayerLapModel.SampleModels[ptIndex].GetChannelValue(VBoxChannel.File_Number);
                    }
                    else if (iPlayerLapModel.AlignmentChannel.Count > 0)
                    {
                        // Other graph modes with an alignment channel map the controlling lap's
                        // position onto this lap's matching position.
                        double playerApexPosition = iPlayerLapModel.GetAlignmentPosition(iCtrlPositionIndex);

                        (double pltime, int ptIndex, int _) =
                            Interpolators.Dlerp(iPlayerLapModel.SampleModels.GetChannelValues(VBoxChannel.Time_Elapsed).ToList(), 
                                                playerApexPosition);

                        if (double.IsNaN(pltime)) return;

                        iPlayerPlaybackTimeMilliseconds = (long)pltime;
                        iPlayerFileIndex = (int)iPlayerLapModel.SampleModels[ptIndex].GetChannelValue(VBoxChannel.File_Number);
                    }

                    // The fallback reads file and time from the sample at the controlling lap's
                    // position, floored and clamped to this lap's last sample.
                    int index = (int)Math.Min(Math.Floor(iCtrlPositionIndex), iPlayerLapModel.SampleModels.Count - 1);
                    if (iPlayerFileIndex == -1)
                    {
                        iPlayerFileIndex = (int)Math.Floor(iPlayerLapModel.SampleModels[index].GetChannelValue(VBoxChannel.File_Number));
                    }

                    if (iPlayerPlaybackTimeMilliseconds == -1)
                    {
                        iPlayerPlaybackTimeMilliseconds = (long)Math.Floor(iPlayerLapModel.SampleModels[index].GetChannelValue(VBoxChannel.Time_Elapsed));
                    }

                    if (iPlayerViewModel.MediaPlayer is null) continue;

                    // The file is switched only when it differs from the current one, and always
                    // before the time is set.
                    HandleMediaFileChange(iPlayerViewModel, iPlayerFileIndex);

                    ConsoleLogger.Log("VideoSvc.Synch", iPlayerViewModel.Key,
                        $"SetTime within-file={iPlayerPlaybackTimeMilliseconds}ms idx={iPlayerFileIndex}");
                    iPlayerViewModel.MediaPlayer.SetTime(iPlayerPlaybackTimeMilliseconds);

                    // When a video is shown full screen, refresh the displayed frame
                    if (iVideoViewModel.FullScreenWindowVideoPlayer is not null)
                    {
                        // A full screen window is showing, so this player's frame is redrawn as
                        // well.
                        await iPlayerViewModel.MediaPlayer.AutoUpdateFrameAsync(DateTime.Now);
                    }
                }

                // Sync the full screen window's video to the player it shows
                if (iVideoViewModel.FullScreenWindowVideoPlayer is null)
                {
                    return;
                }

                // The full screen window's key is trimmed before it is matched against the
                // players' keys.
                IVideoPlayerViewModel? fullScreenSourcePlayer = iVideoViewModel.Players.FirstOrDefault(p => string.Equals(p.Key, iVideoViewModel.FullScreenWindowVideoPlayer.Key.TrimFull()));
                IMediaPlayer? sourceMediaPlayer = fullScreenSourcePlayer?.MediaPlayer;
                if (sourceMediaPlayer is null)
                {
                    return;
                }

                IMediaPlayer? fsMediaPlayer = iVideoViewModel.FullScreenWindowVideoPlayer?.MediaPlayer;
                if (fsMediaPlayer is null)
                {
                    return;
                }

                // Wait (up to 500 ms) for the source player to be paused before copying its time
                DateTime giveUpAt = DateTime.Now.AddMilliseconds(500);
                do
                {
                    await Task.Delay(50);
                }
                while (sourceMediaPlayer.State != PlayerState.Paused && DateTime.Now < giveUpAt);

                // The update time is taken before SetTime and passed to the frame refresh.
                long seekTime = sourceMediaPlayer.Time;
                DateTime updateTime = DateTime.Now;
                fsMediaPlayer.SetTime(seekTime);
                await fsMediaPlayer.AutoUpdateFrameAsync(updateTime);
            }
            catch (Exception ex)
            {
                RLLogger.GetLogger().LogException(ex, false);
            }
        }

        /// <summary>
        /// Put the VLC player on the given media file index.
        /// Updates the per-VM CurrentFile and dispatches SetMediaAsync.
        /// </summary>
        private void HandleMediaFileChange(IVideoPlayerViewModel iVideoPlayerViewModel, int aviFileIndex)
        {
            try
            {
                // int.MinValue stands for no file number and is mapped to the player's start file.
                if (aviFileIndex == int.MinValue)
                {
                    aviFileIndex = iVideoPlayerViewModel.StartFile;
                }

                // When the file is already current there is nothing to do, so callers can call
                // this on every seek.
                if (iVideoPlayerViewModel.CurrentFile == aviFileIndex)
                    return;

                if (iVideoPlayerViewModel.MediaPlayer == null)
                {
                    return;
                }

                ConsoleLogger.Log("VideoSvc.SetMedia", iVideoPlayerViewModel.Key,
                    $"flip file {iVideoPlayerViewModel.CurrentFile}->{aviFileIndex} ({Path.GetFileName(iVideoPlayerViewModel.MediaFiles[aviFileIndex].Path)})");
                // CurrentFile changes before SetMediaAsync is dispatched, and that call is not
                // awaited.
                iVideoPlayerViewModel.CurrentFile = aviFileIndex;

                iVideoPlayerViewModel.MediaPlayer.SetMediaAsync(iVideoPlayerViewModel.MediaFiles[iVideoPlayerViewModel.CurrentFile]);
            }
            catch (Exception ex)
            {
                RLLogger.GetLogger().LogException(ex, false);
            }
        }

        /// <summary>
        /// Wait until the VideoView has bound to the new MediaPlayer, or until the timeout expires.
        /// No-op when the control is not a VideoView or the MediaPlayer is not a VLCMediaPlayer.
        /// </summary>
        private static async Task WaitForVideoViewBindingAsync(FrameworkElement control, IMediaPlayer mediaPlayer, TimeSpan timeout)
        {
            if (control is not VideoView vv) return;
            if (mediaPlayer is not VLCMediaPlayer vlc) return;

            Dispatcher dispatcher = control.Dispatcher;
            DateTime giveUpAt = DateTime.Now + timeout;

            while (DateTime.Now < giveUpAt)
            {
                // Every 25 ms, the control's dispatcher compares the VideoView's player with the
                // VLCMediaPlayer's inner MediaPlayer by reference.
                bool bound = await dispatcher.InvokeAsync(() => ReferenceEquals(vv.MediaPlayer, vlc.MediaPlayer));
                if (bound) return;

                await Task.Delay(25);
            }

            // A timeout only logs, and the caller carries on.
            RLLogger.GetLogger().LogShortMessage("WaitForVideoViewBindingAsync: LibVLCSharp.WPF.VideoView did not pick up the new MediaPlayer within the timeout");
        }

        public IVideoPlayerViewModel GetVideoPlayerViewModelMatchingKey(string key)
        {
            // Matched ignoring case, unlike the other key lookups in this class; returns null when
            // no player matches.
            return iVideoViewModel.Players.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.InvariantCultureIgnoreCase));
        }

        public IVideoPlayerViewModel GetControllingPlayerViewModel()
        {
            // Read from the players' flags rather than from ControllingPlayer. The two agree after
            // SetControllingPlayer or EnsureControllingPlayerCoversCursor.
            return iVideoViewModel.Players.FirstOrDefault(p => p.IsControllingPlayer);
        }

        public void ToggleSpeedOverlay()
        {
            iGeneralSettingsModel.VideoDisplayTextEnabled = !iGeneralSettingsModel.VideoDisplayTextEnabled;

            iGraphService.SetGraphLegendForGraphCursorValue();
        }

        /// <summary>
        /// Iterates over the provided laps (with their view models), gets the AVI
        /// start times of the session containing each lap, and adds a player for it.
        /// </summary>
        private void AddPlayersForSelectedLaps((List<ILapModel> laps, List<ILapViewModel> viewModels) selection, ISessionService sessionService)
        {
            // Laps and view models are paired by index, so the view model list must be at least as
            // long as the lap list. Laps whose player cannot be built are skipped silently.
            for (int i = 0; i < selection.laps.Count; i++)
            {
                ILapModel lap = selection.laps[i];
                ILapViewModel viewModel = selection.viewModels[i];
                // The offsets come from the session that holds this lap.
                List<double> aviTimes = sessionService.GetAviTimesFromSessionContainingLap(lap.Key);
                AddPlayer(lap, viewModel, aviTimes);
            }
        }

        /// <summary>
        /// Session mode All: one player per session, using the whole-session model + view model.
        /// </summary>
        private void AddPlayersForAllSessions(ISessionService sessionService)
        {
            ISessionsViewModel iSessionsViewModel = IServiceHelper.GetService<ISessionsViewModel>();
            for (int i = 0; i < iSessionsModel.SessionModels.Count; i++)
            {
                ISessionModel iSessionModel = iSessionsModel.SessionModels[i];
                // Sessions and session view models are paired by position. A missing view model or
                // whole-session model skips that session.
                ISessionViewModel? iSessionViewModel = iSessionsViewModel.SessionViewModels.ElementAtOrDefault(i);

                if (iSessionModel.WholeSessionModel is null) continue;
                if (iSessionViewModel?.WholeSessionViewModel is null) continue;

                List<double> iSessionModelAVITimes = iSessionModel.AviStartTimes;
                AddPlayer(iSessionModel.WholeSessionModel, iSessionViewModel.WholeSessionViewModel, iSessionModelAVITimes);
            }
        }

        /// <summary>
        /// True when the player's combined current time is past its combined start time
        /// </summary>
        internal static bool IsPastStart(IVideoPlayerViewModel iVideoPlayerViewModel)
        {
            // Times are whole milliseconds, so this means at least 1 ms past the start. Example:
            // with a start of 5000, the result is false at 5000 and true at 5001.
            return iVideoPlayerViewModel.CombinedCurrentTimeMilliseconds >= iVideoPlayerViewModel.CombinedStartTimeMilliseconds + 0.04;
        }

        /// <summary>
        /// True when the player has reached the requested state, or can no longer reach it (ended or at end of media)
        /// </summary>
        internal static bool IsInRequestedState(IVideoPlayerViewModel iVideoPlayerViewModel, PlayerState requestedState)
        {
            // An ended player counts as done for any request.
            if (iVideoPlayerViewModel.State == PlayerState.Ended)
            {
                return true;
            }

            // A play request on a player already at its end counts as done, so that player does
            // not hold up the wait.
            if (requestedState == PlayerState.Playing && iVideoPlayerViewModel.CombinedCurrentTimeMilliseconds >= iVideoPlayerViewModel.CombinedEndTimeMilliseconds)
            {
                return true;
            }

            // Paused and Stopped requests are both satisfied by the Paused state.
            if (requestedState != PlayerState.Playing)
            {
                return iVideoPlayerViewModel.State == PlayerState.Paused;
            }

            return iVideoPlayerViewModel.State == PlayerState.Playing;
        }
        #endregion
    }
}
