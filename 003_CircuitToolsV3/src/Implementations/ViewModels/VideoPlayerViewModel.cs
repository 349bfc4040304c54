/*
 * Tracks the state and timing of one video player and drives it through a run that can span
 * several media files. Playback, buffering, end-of-file and restart events from the attached
 * IMediaPlayer update the observable properties and trigger messages. Combined times cover the
 * whole run, while CurrentTimeMilliseconds is derived from them. Only the controlling player is
 * left unmuted, and only it pauses every player or restarts the timer. Callers set the range and
 * file properties before attaching a player, and Dispose or Destroy releases the player and its
 * messenger registration.
 */
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using Melmevo.Utilities;
using CircuitToolsV3.Interfaces.ViewModels;

namespace CircuitToolsV3.Implementations.ViewModels
{
    // View model for a single video player
    public class VideoPlayerViewModel : ObservableRecipient, IVideoPlayerViewModel, IDisposable
    {

        public VideoPlayerViewModel()
        {
            // The Id is taken from the UTC tick count at construction and never changes
            // afterwards.
            Id = DateTime.UtcNow.Ticks;
            // Registers this instance with the messenger for every message type it handles;
            // Dispose undoes this with UnregisterAll.
            Messenger.RegisterAll(this);
        }

        private bool _disposed = false;
        private readonly object _disposeLock = new();

        ~VideoPlayerViewModel()
        {
            // Runs only when Dispose was never called, so MediaPlayer is not touched here; it may
            // already have been finalized.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls, whether from Dispose, Destroy or the finalizer, return here, so the
            // player is disposed at most once.
            lock (_disposeLock)
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
            }

            Messenger.UnregisterAll(this);

            if (disposing)
            {
                // Setting MediaPlayer to null also runs the setter, which detaches all four event
                // handlers from the disposed player.
                if (MediaPlayer != null)
                {
                    MediaPlayer.Dispose();
                    MediaPlayer = null;
                }
            }
        }

        public string Key { get; set; } = string.Empty;

        private IMediaPlayer? mediaPlayerBackingField;
        public IMediaPlayer? MediaPlayer
        {
            get => mediaPlayerBackingField;
            set
            {
                // Handlers come off the old player before the swap, so a replaced player can no
                // longer update this view model.
                if (mediaPlayerBackingField is not null)
                {
                    mediaPlayerBackingField.StateChanged -= OnMediaPlayerStateChanged;
                    mediaPlayerBackingField.EndReached -= OnMediaPlayerEndReached;
                    mediaPlayerBackingField.Buffering -= OnMediaPlayerBuffering;
                    mediaPlayerBackingField.RestartRequested -= OnRestartRequested;
                }
                SetProperty(ref mediaPlayerBackingField, value);
                if (mediaPlayerBackingField is not null)
                {
                    mediaPlayerBackingField.StateChanged += OnMediaPlayerStateChanged;
                    mediaPlayerBackingField.EndReached += OnMediaPlayerEndReached;
                    mediaPlayerBackingField.Buffering += OnMediaPlayerBuffering;
                    mediaPlayerBackingField.RestartRequested += OnRestartRequested;
                    // Copies the new player's current state so State is correct before its first
                    // StateChanged event.
                    State = mediaPlayerBackingField.State;
                }
            }
        }

        private bool isBufferingBackingField;
        public bool IsBuffering
        {
            get => isBufferingBackingField;
            set => SetProperty(ref isBufferingBackingField, value);
        }

        private PlayerState stateBackingField;
        public PlayerState State { get => stateBackingField; private set => SetProperty(ref stateBackingField, value); }

        private string displayTextBackingField = string.Empty;
        public string DisplayText
        {
            get => displayTextBackingField;
            set => SetProperty(ref displayTextBackingField, value);
        }

        private string displayNameBackingField = string.Empty;
        public string DisplayName
        {
            get => displayNameBackingField;
            set => SetProperty(ref displayNameBackingField, value);
        }

        /// <summary>
        /// No backing field: the value lives in the shared general settings, so PropertyChanged is
        /// raised by hand and the graph legend is refreshed after each write.
        /// </summary>
        public bool VideoDisplayTextEnabled
        {
            get => IServiceHelper.GetService<IGeneralSettingsModel>().VideoDisplayTextEnabled;
            set
            {
                IServiceHelper.GetService<IGeneralSettingsModel>().VideoDisplayTextEnabled = value;
                OnPropertyChanged();
                IServiceHelper.GetService<IGraphService>().SetGraphLegendForGraphCursorValue();
            }
        }



        private long startTimeMillisecondsBackingField;
        public long StartTimeMilliseconds
        {
            get => startTimeMillisecondsBackingField;
            set => SetProperty(ref startTimeMillisecondsBackingField, value);
        }

        private long endTimeMillisecondsBackingField;
        public long EndTimeMilliseconds
        {
            get => endTimeMillisecondsBackingField;
            set => SetProperty(ref endTimeMillisecondsBackingField, value);
        }

        private long currentTimeMillisecondsBackingField;
        public long CurrentTimeMilliseconds
        {
            get => currentTimeMillisecondsBackingField;
            set => SetProperty(ref currentTimeMillisecondsBackingField, value);
        }

        private long combinedStartTimeMillisecondsBackingField;
        public long CombinedStartTimeMilliseconds
        {
            get => combinedStartTimeMillisecondsBackingField;
            set => SetProperty(ref combinedStartTimeMillisecondsBackingField, value);
        }

        private long combinedEndTimeMillisecondsBackingField;
        public long CombinedEndTimeMilliseconds
        {
            get => combinedEndTimeMillisecondsBackingField;
            set => SetProperty(ref combinedEndTimeMillisecondsBackingField, value);
        }

        private long combinedCurrentTimeMillisecondsBackingField;
        public long CombinedCurrentTimeMilliseconds
        {
            get => combinedCurrentTimeMillisecondsBackingField;
            set
            {
                SetProperty(ref combinedCurrentTimeMillisecondsBackingField, value);
                // Each write also recomputes the file-relative time. CombinedStartTimeMilliseconds
                // must already hold the new start. For example, a combined start of 5000 and a
                // value of 12000 give CurrentTimeMilliseconds 7000.
                CurrentTimeMilliseconds = value - CombinedStartTimeMilliseconds;
            }
        }

        /// <summary>
        /// The file counters start at 1. CurrentFile is used directly as an index into MediaFiles
        /// when the next file is loaded.
        /// </summary>
        private int startFileBackingField = 1;
        public int StartFile
        {
            get => startFileBackingField;
            set => SetProperty(ref startFileBackingField, value);
        }

        private int endFileBackingField = 1;
        public int EndFile
        {
            get => endFileBackingField;
            set => SetProperty(ref endFileBackingField, value);
        }

        private int currentFileBackingField = 1;
        public int CurrentFile
        {
            get => currentFileBackingField;
            set => SetProperty(ref currentFileBackingField, value);
        }

        /// <summary>
        /// Holds the media for the run. It must have an entry at every index from StartFile up to
        /// EndFile.
        /// </summary>
        private List<MediaMetadata> mediaFilesBackingField = new();
        public List<MediaMetadata> MediaFiles
        {
            get => mediaFilesBackingField;
            set => SetProperty(ref mediaFilesBackingField, value);
        }

        private List<double> aviStartTimesMillisecondsBackingField = new();
        public List<double> AviStartTimesMilliseconds
        {
            get => aviStartTimesMillisecondsBackingField;
            set => SetProperty(ref aviStartTimesMillisecondsBackingField, value);
        }

        private List<double> combinedAviStartTimesMillisecondsBackingField = new();
        public List<double> CombinedAviEndTimesMilliseconds
        {
            get => combinedAviStartTimesMillisecondsBackingField;
            set => SetProperty(ref combinedAviStartTimesMillisecondsBackingField, value);
        }

        private bool isControllingPlayerBackingField;
        public bool IsControllingPlayer
        {
            get => isControllingPlayerBackingField;
            set => SetProperty(ref isControllingPlayerBackingField, value);
        }

        public long Id { get; }

        private Brush colourBackingField = Brushes.Transparent;
        public Brush Colour
        {
            get => colourBackingField;
            set => SetProperty(ref colourBackingField, value);
        }

        private float playbackRateBackingField = 1;
        public float PlaybackRate
        {
            get => playbackRateBackingField;
            set => SetProperty(ref playbackRateBackingField, value);
        }

        private bool isFullScreenPlayerBackingField = false;
        public bool IsFullScreenPlayer
        {
            get => isFullScreenPlayerBackingField;
            set => SetProperty(ref isFullScreenPlayerBackingField, value);
        }

        /// <summary>
        /// Applies a requested state to the attached player. Failures are logged and never reach
        /// the caller.
        /// </summary>
        public async Task ManagePlayerStateChangeAsync(PlayerState playerState)
        {
            try
            {
                if (MediaPlayer is null) return;
                switch (playerState)
                {
                    case PlayerState.Playing:
                        // Playing is ignored once the combined time has reached the end of the
                        // range. For example, at 60000 with an end of 60000 the player stays as it
                        // is.
                        if (CombinedCurrentTimeMilliseconds < CombinedEndTimeMilliseconds)
                        {
                            // Only the controlling player is heard; the others are muted. The mute
                            // call is skipped when the flag already matches.
                            if (MediaPlayer.Muted != !IsControllingPlayer)
                            {
                                await MediaPlayer.SetMuteAsync(!IsControllingPlayer);
                            }
                            await MediaPlayer.PlayAsync();
                        }
                        break;
                    // Stopped and Paused are handled the same way: mute first, then pause.
                    case PlayerState.Stopped:
                    case PlayerState.Paused:
                        if (!MediaPlayer.Muted)
                        {
                            await MediaPlayer.SetMuteAsync(true);
                        }
                        await MediaPlayer.PauseAsync();
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                RLLogger.GetLogger().LogException(ex);
            }
        }

        private void OnMediaPlayerBuffering(object? sender, double e)
        {
            // The value is a buffering percentage. For example, 42.5 sets IsBuffering to true, and
            // 100 clears it.
            IsBuffering = e < 100;
            // Give UI a chance to update the buffering status
            Thread.Yield();
        }


        /// <summary>
        /// This is an async void event handler, so exceptions cannot reach the code that raised the
        /// event. They are caught and logged here instead.
        /// </summary>
        public async void OnMediaPlayerStateChanged(object? sender, PlayerState e)
        {

            try
            {

                if (MediaPlayer is null) return;
                // State is updated from every player event, whatever the player's role.
                State = e;
                if (State == PlayerState.Paused)
                {
                    // Only the controlling player sends the timer message, so a pause across
                    // several players produces one message and not one per player.
                    if (IsControllingPlayer)
                    {
                        // Waits 100 ms after the pause before sending the restart message.
                        await Task.Delay(100);
                        IServiceHelper.Send(SyncTokenMessage.Create("VideoPlayerViewModel", true));
                    }
                }
            }
            catch (Exception ex)
            {
                RLLogger.GetLogger().LogException(ex);
            }

        }

        private async void OnMediaPlayerEndReached(object? sender, EventArgs e)
        {
            try
            {
                // The handler can still run after Dispose has cleared MediaPlayer, so it returns
                // early in that case.
                if (MediaPlayer is null) return;

                // A run can be made up of several media files; advance to the next one if there is one,
                // otherwise the end of this player's range has been reached.
                if (CurrentFile == EndFile)
                {
                    // The controlling player does not pause itself here. It pauses through the
                    // broadcast message that every player receives.
                    if (IsControllingPlayer)
                    {
                        // Tell every player to pause so the whole timeline stops.
                        Messenger.Send(PlayerStateChangeMessage.Create(PlayerState.Paused));
                    }
                    else
                    {
                        VideoDiagnostics.Log("PlayerVM.EndReached", Key, $"compare player finished its last file ({CurrentFile}): parking combinedCurrent at combinedEnd={CombinedEndTimeMilliseconds}ms and pausing this player only");
                        // Park the combined time at the end of the range and pause this player only.
                        CombinedCurrentTimeMilliseconds = CombinedEndTimeMilliseconds;
                        await MediaPlayer.PauseAsync();
                    }
                }
                else
                {
                    // For example, with CurrentFile 2 and EndFile 3, CurrentFile becomes 3 and
                    // MediaFiles[3] is loaded into the same player.
                    CurrentFile = CurrentFile + 1;
                    await MediaPlayer.SetMediaAsync(MediaFiles[CurrentFile]);
                }
            }
            catch (Exception ex)
            {
                RLLogger.GetLogger().LogException(ex);
            }
        }

        /// <summary>
        /// Relays the player's restart request as a message that carries this view model. This lets
        /// the receiver identify which player to reload.
        /// </summary>
        private void OnRestartRequested(object? sender, EventArgs e)
        {
            VideoDiagnostics.Log("PlayerVM.Restart", Key, $"-> Send ReloadMediaPlayerMessage combinedTime={CombinedCurrentTimeMilliseconds}ms isCtl={IsControllingPlayer}");
            IServiceHelper.Send(ReloadMediaPlayerMessage.Create(this));
        }

        /// <summary>
        /// Returns false if already disposed. Otherwise it queues Dispose on the thread pool and
        /// returns true at once, so disposal may still be running when the caller continues.
        /// </summary>
        public bool Destroy()
        {
            if (_disposed)
            {
                return false;
            }

            // A second Destroy before this task runs also returns true, but the guard in Dispose
            // makes the repeat harmless.
            Task.Run(() => Dispose());
            return true;
        }

    }



}
