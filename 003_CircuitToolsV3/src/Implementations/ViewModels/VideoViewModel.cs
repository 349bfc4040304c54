/*
 * Runs a window that plays several videos side by side. It holds the list of player view models,
 * the chosen playback speed and the play and stop button images, and it runs a background loop
 * that sets the pace of frame refreshes. The constructor builds the speed list, loads the images,
 * registers for ThemeChangedMessage and starts the loop, and the finalizer undoes each of these.
 * Each pass of the loop copies the player list, asks each media player whether it needs a frame
 * update, runs the chosen updates on the dispatcher, then compares each player's state with
 * IsPlaying and sends one pause message when they disagree. The loop and the finalizer share
 * _autoFrameUpdateCts, and the loop treats a null source as cancelled.
 */
using CircuitToolsV3.Implementations.Classes;

namespace CircuitToolsV3.Implementations.ViewModels
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Timers;
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using System.Windows.Threading;

    using CircuitToolsV3.Implementations.Enums;
    using CircuitToolsV3.Implementations.Messages;
    using CircuitToolsV3.Interfaces.Classes;
    using CircuitToolsV3.Interfaces.Models;
    using CircuitToolsV3.Interfaces.ViewModels;

    using CommunityToolkit.Mvvm.ComponentModel;
    using CommunityToolkit.Mvvm.Messaging;

    using Timer = System.Timers.Timer;

    /// <summary>
    /// The view model for the video window.
    /// </summary>
    public class VideoViewModel : ObservableObject, IVideoViewModel, IRecipient<ThemeChangedMessage>
    {
        // Auto-frame-update task and its cancellation token.
        #region fields
        private Task _autoFrameUpdateTask;
        /// <summary>
        /// Every check in the loop reads this through a null-conditional, so once the finalizer
        /// sets it to null the loop stops as if cancelled and never touches the disposed source.
        /// </summary>
        private CancellationTokenSource _autoFrameUpdateCts;
        private IVideoPlayerViewModel controllingPlayerBackingField;
        private IVideoPlayerViewModel fullScreenWindowVideoPlayerBackingField;
        private StopState lastStopStateBackingField;
        private decimal lastPlayedFromPositionBackingField;
        private decimal currentStopPositionBackingField;
        private NumberWrapper playbackSpeedBackingField;
        /// <summary>
        /// Starting ratio for the aspect grid until a caller sets another value through
        /// AspectRatio.
        /// </summary>
        private double aspectRatioBackingField = 1.33;
        private ObservableCollection<NumberWrapper> availablePlaybackSpeedsBackingField = new ObservableCollection<NumberWrapper>();
        private ImageSource playButtonImageSourceBackingField = new BitmapImage();
        private ImageSource stopButtonImageSourceBackingField = new BitmapImage();
        private long lastPlayerVmTimeMillisecondsBackingField;
        private Timer playbackTimerBackingField = new Timer();
        private bool isPlayingBackingField;
        #endregion

        #region properties

        /// <summary>
        /// Gets or sets a value indicating whether playback is active.
        /// </summary>
        public bool IsPlaying
        {
            get => this.isPlayingBackingField;
            set => SetProperty(ref this.isPlayingBackingField, value);
        }

        /// <summary>
        /// Gets or sets the last player view-model time in milliseconds.
        /// </summary>
        public long LastPlayerVmTimeMilliseconds
        {
            get => this.lastPlayerVmTimeMillisecondsBackingField;
            set => SetProperty(ref this.lastPlayerVmTimeMillisecondsBackingField, value);
        }
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="VideoViewModel"/> class.
        /// </summary>
        public VideoViewModel()
        {
            this.Players.CollectionChanged += this.HandlePlayersCollectionChanged;
            // Ordering by Value lists the speeds as 0.25, 0.5, 1, 2, 4, so the binding shows them
            // slowest first whatever order they are declared in.
            this.AvailablePlaybackSpeeds = new ObservableCollection<NumberWrapper>(
                new List<NumberWrapper>
                {
                    new NumberWrapper("x 1", 1)
                    {
                        IsSelected = true,
                    },
                    new NumberWrapper("x 2", 2),
                    new NumberWrapper("x 4", 4),
                    new NumberWrapper("x 0.5", 0.5),
                    new NumberWrapper("x 0.25", 0.25),
                }.OrderBy(x => x.Value));

            // Writes the backing field directly, so the default speed (the entry marked
            // IsSelected, x 1) is set without sending a PlayBackSpeedChangedMessage during
            // construction.
            this.playbackSpeedBackingField = this.AvailablePlaybackSpeeds.First(i => i.IsSelected);

            this.PlayButtonImages = new Dictionary<PlayState, ImageSource>();
            this.StopButtonImages = new Dictionary<StopState, ImageSource>();
            // LoadButtonImages fills both dictionaries, so it must run before the next two lines
            // index them, or they would throw KeyNotFoundException.
            this.LoadButtonImages();
            // At start nothing is playing, so the button shows the play image and the stop button
            // shows the plain stop image.
            this.PlayButtonImageSource = this.PlayButtonImages[PlayState.Play];
            this.StopButtonImageSource = this.StopButtonImages[StopState.Stop];

            // The weak messenger holds no strong reference to this instance, so registration alone
            // does not keep it alive; Receive handles each message.
            WeakReferenceMessenger.Default.Register<ThemeChangedMessage>(this);

            // Queued at Loaded priority, so the images are loaded again once the dispatcher has
            // done its higher-priority work; with no Application, as outside a WPF app, this is
            // skipped.
            Application.Current?.Dispatcher.InvokeAsync(this.UpdatePlayerImages, DispatcherPriority.Loaded);

            this._autoFrameUpdateCts = new CancellationTokenSource();
            // The token only stops the task from starting if it is already cancelled; after that,
            // the loop stops itself by polling the same source.
            this._autoFrameUpdateTask = Task.Factory.StartNew(this.AutoUpdatePlayerFrames, this._autoFrameUpdateCts.Token);
        }

        /// <inheritdoc />
        ~VideoViewModel()
        {
            // Teardown mirrors the constructor: unregister the message, detach the collection
            // handler, then cancel the loop.
            WeakReferenceMessenger.Default.Unregister<ThemeChangedMessage>(this);
            this.Players.CollectionChanged -= this.HandlePlayersCollectionChanged;
            if (this._autoFrameUpdateCts != null)
            {
                // Cancel must come before Dispose and before the field is set to null, so the loop
                // sees either a cancelled source or a null one.
                this._autoFrameUpdateCts.Cancel();
                this._autoFrameUpdateCts.Dispose();
                this._autoFrameUpdateCts = null;
            }
            try
            {
                // Waits at most 500 ms for the loop; any exception the wait raises is swallowed
                // below.
                this._autoFrameUpdateTask.Wait(TimeSpan.FromMilliseconds(500));
            }
            catch (AggregateException e)
            when (e.InnerException is OperationCanceledException)
            {
                // Expected - task was cancelled.
            }
            catch (Exception)
            {
                // Don't throw from destructor.
            }
        }

        /// <inheritdoc />
        public void Receive(ThemeChangedMessage message) => Application.Current?.Dispatcher.InvokeAsync(this.UpdatePlayerImages);

        /// <summary>
        /// Reloads the button images and applies them to the current play and stop states.
        /// </summary>
        private void UpdatePlayerImages()
        {
            // Runs on the dispatcher, either deferred from the constructor or once per
            // ThemeChangedMessage, so the images follow the current theme resources.
            this.LoadButtonImages();
            // While playing, the button offers pause, so it shows the Pause image; otherwise it
            // shows Play.
            this.PlayButtonImageSource = this.PlayButtonImages[this.IsPlaying ? PlayState.Pause : PlayState.Play];
            // The stop button image follows LastStopState: Stop, LastPosition or StartPosition
            // each map to their own icon.
            this.StopButtonImageSource = this.StopButtonImages[this.LastStopState];
        }

        /// <inheritdoc />
        public ObservableCollection<IVideoPlayerViewModel> Players { get; set; } = new ObservableCollection<IVideoPlayerViewModel>();

        /// <summary>
        /// Handles the Players collection changed event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="NotifyCollectionChangedEventArgs"/> instance containing the event data.</param>
        private void HandlePlayersCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => this.OnPropertyChanged(nameof(this.AspectGridVisible));

        /// <inheritdoc />
        public IVideoPlayerViewModel ControllingPlayer
        {
            get => this.controllingPlayerBackingField;
            set => SetProperty(ref this.controllingPlayerBackingField, value);
        }

        /// <inheritdoc />
        public IVideoPlayerViewModel FullScreenWindowVideoPlayer
        {
            get => this.fullScreenWindowVideoPlayerBackingField;
            set => SetProperty(ref this.fullScreenWindowVideoPlayerBackingField, value);
        }

        /// <inheritdoc />
        public Visibility AspectGridVisible => !this.Players.Any() ? Visibility.Hidden : Visibility.Visible;

        /// <inheritdoc />
        public double AspectRatio
        {
            get => this.aspectRatioBackingField;
            set => SetProperty(ref this.aspectRatioBackingField, value);
        }

        /// <inheritdoc />
        public ObservableCollection<NumberWrapper> AvailablePlaybackSpeeds
        {
            get => this.availablePlaybackSpeedsBackingField;
            set => SetProperty(ref this.availablePlaybackSpeedsBackingField, value);
        }

        /// <inheritdoc />
        public NumberWrapper PlaybackSpeed
        {
            get => this.playbackSpeedBackingField;
            set
            {
                SetProperty(ref this.playbackSpeedBackingField, value);
                // Sends the speed as a float on every set, even when SetProperty found the value
                // unchanged, so listeners are told again when the same speed is picked again.
                IServiceHelper.Send(PlaybackRateChangedMessage.Create(Convert.ToSingle(value.Value)));
            }
        }

        /// <inheritdoc />
        public bool IsUpdatingPlayerState { get; set; }

        /// <inheritdoc />
        public ImageSource PlayButtonImageSource
        {
            get => this.playButtonImageSourceBackingField;
            set => SetProperty(ref this.playButtonImageSourceBackingField, value);
        }

        /// <inheritdoc />
        public ImageSource StopButtonImageSource
        {
            get => this.stopButtonImageSourceBackingField;
            set => SetProperty(ref this.stopButtonImageSourceBackingField, value);
        }

        /// <inheritdoc />
        public StopState LastStopState
        {
            get => this.lastStopStateBackingField;
            set => SetProperty(ref this.lastStopStateBackingField, value);
        }

        /// <inheritdoc />
        public Dictionary<PlayState, ImageSource> PlayButtonImages { get; }

        /// <inheritdoc />
        public Dictionary<StopState, ImageSource> StopButtonImages { get; }

        /// <inheritdoc />
        public decimal LastPlayedFromPosition
        {
            get => this.lastPlayedFromPositionBackingField;
            set => SetProperty(ref this.lastPlayedFromPositionBackingField, value);
        }

        /// <inheritdoc />
        public decimal CurrentStopPosition
        {
            get => this.currentStopPositionBackingField;
            set => SetProperty(ref this.currentStopPositionBackingField, value);
        }

        /// <inheritdoc />
        public bool VideoDisplayTextEnabled
        {
            // Reads through to the settings service on each access instead of storing a copy, so
            // settings and view always agree; no property change is raised from here.
            get => IServiceHelper.GetService<IGeneralSettingsModel>().VideoDisplayTextEnabled;
            set => IServiceHelper.GetService<IGeneralSettingsModel>().VideoDisplayTextEnabled = value;
        }

        /// <inheritdoc />
        public Timer PlaybackTimer
        {
            get => this.playbackTimerBackingField;
            set => SetProperty(ref this.playbackTimerBackingField, value);
        }

        /// <summary>
        /// Loads the play and stop button images.
        /// </summary>
        private void LoadButtonImages()
        {
            // The indexer adds or replaces each entry, so calling this again after a theme change
            // swaps the images in place without duplicate-key errors.
            this.PlayButtonImages[PlayState.Play] = LoadIconResource("PlaybackPlayIcon", "Images/Large/playback-play.png");
            this.PlayButtonImages[PlayState.Pause] = LoadIconResource("PlaybackPauseIcon", "Images/Large/playback-pause.png");
            this.StopButtonImages[StopState.Stop] = LoadIconResource("PlaybackStopIcon", "Images/Large/playback-stop.png");
            this.StopButtonImages[StopState.LastPosition] = LoadIconResource("PlaybackPreviousIcon", "Images/Large/playback-previous.png");
            this.StopButtonImages[StopState.StartPosition] = LoadIconResource("PlaybackFirstIcon", "Images/Large/playback-first.png");
        }

        /// <summary>
        /// Loads an icon image, preferring the theme resource (which swaps automatically with the theme)
        /// and falling back to the pack-URI asset if the resource isn't available.
        /// </summary>
        /// <param name="resourceKey">The resource dictionary key.</param>
        /// <param name="fallbackPath">The relative asset path under the CircuitToolsV3 assembly's pack URI.</param>
        /// <returns>An <see cref="ImageSource"/> for the icon.</returns>
        private static ImageSource LoadIconResource(string resourceKey, string fallbackPath)
        {
            // TryFindResource returns null when the key is missing, and a resource that is not an
            // ImageSource also fails the pattern, so both cases fall back to the packaged file, as
            // does having no Application.
            if (Application.Current?.TryFindResource(resourceKey) is ImageSource resourceImage)
            {
                return resourceImage;
            }

            // Builds an absolute pack URI into the CircuitToolsV3 assembly; for example,
            // "Images/Large/playback-stop.png" becomes the component path of that file.
            return new BitmapImage(new Uri("pack://application:,,,/CircuitToolsV3;component/" + fallbackPath));
        }

        /// <summary>
        /// Auto-updates the player frames based on a timer and player synchronization state.
        /// </summary>
        /// <remarks>
        /// This method handles automatic frame updates for all video players and pauses all players
        /// when a player's play state no longer matches the application's play state.
        /// </remarks>

        private async void AutoUpdatePlayerFrames()
        {
            // Fetched once before the loop; SessionMode is still read from it on every pass, so
            // changes to the setting are seen.
            IGeneralSettingsModel settingsModel = IServiceHelper.GetService<IGeneralSettingsModel>();

            // Track when each player's frame was last updated.
            Dictionary<string, DateTime> playerLastFrameUpdateTimes = new ();

            // When the source is null, the null-conditional yields null, and null == false is
            // false, so the loop ends.
            while (this._autoFrameUpdateCts?.IsCancellationRequested == false)
            {
                try
                {
                    // During application shutdown there is no dispatcher to marshal frame updates
                    // to, so the loop exits.
                    if (Application.Current is null || Application.Current.Dispatcher is null)
                    {
                        break;
                    }

                    // One timestamp per pass, shared by every player's timing values and by the
                    // frame updates, so all players are measured against the same moment.
                    DateTime eventTime = DateTime.Now;

                    // Evaluate which players need an auto-update.
                    Dictionary<IVideoPlayerViewModel, bool> playerUpdateStatus;
                    TimeSpan? autoUpdateInterval = null;
                    playerUpdateStatus = new Dictionary<IVideoPlayerViewModel, bool>();

                    // Iterates over a copy, so changes to Players during this pass don't disturb
                    // the enumeration.
                    foreach (IVideoPlayerViewModel player in await Application.Current.Dispatcher.InvokeAsync(() => new ConcurrentQueue<IVideoPlayerViewModel>(this.Players)))
                    {
                        if (this._autoFrameUpdateCts?.IsCancellationRequested ?? true)
                        {
                            return; // Cancellation requested, stop auto-updating.
                        }

                        // Players without a media player are left out of playerUpdateStatus
                        // entirely, so the update and mismatch stages below skip them too.
                        if (player.MediaPlayer != null)
                        {
                            // Get the auto-update interval from the first player.
                            autoUpdateInterval ??= player.MediaPlayer.AutoUpdateInterval;

                            // Calculate time since this player was last frame updated.
                            if (!playerLastFrameUpdateTimes.TryGetValue(player.Key, out DateTime playerLastUpdate))
                            {
                                // A player seen for the first time is stamped with eventTime, so
                                // its timeSinceLastFrameUpdate is zero on that pass.
                                playerLastUpdate = eventTime;
                                playerLastFrameUpdateTimes[player.Key] = playerLastUpdate;
                            }

                            // Calculate time since seek occurred.
                            TimeSpan timeSinceSeek = eventTime - player.MediaPlayer.LastSeekTime;

                            // Calculate time since this specific player was last frame updated.
                            TimeSpan timeSinceLastFrameUpdate = eventTime - playerLastUpdate;

                            // Whether a frame is due is decided by the media player from these
                            // five inputs; this loop only gathers them and records the answer.
                            playerUpdateStatus[player] = player.MediaPlayer.ShouldAutoUpdateFrame(
                                player.IsControllingPlayer,
                                this.Players.Count,
                                settingsModel.SessionMode,
                                timeSinceSeek,
                                timeSinceLastFrameUpdate);
                        }
                    }

                    // Execute the frame updates on the dispatcher thread.
                    await Application.Current.Dispatcher
                        .InvokeAsync(async () =>
                        {
                            // Checked again here because cancellation may happen while this work
                            // waits in the dispatcher queue.
                            if (this._autoFrameUpdateCts?.IsCancellationRequested ?? true)
                            {
                                return; // Cancellation requested, stop auto-updating.
                            }

                            // Run frame updates concurrently
                            List<Task> frameUpdateTasks = playerUpdateStatus
                                .Where(kvp => kvp.Value && kvp.Key.MediaPlayer != null)
                                .Select(kvp => AutoUpdateFrameSafelyAsync(kvp.Key, eventTime))
                                .ToList();

                            // Wait for all frame updates to complete
                            if (frameUpdateTasks.Count > 0)
                            {
                                // Task.WhenAll would throw if any update faulted, which
                                // AutoUpdateFrameSafelyAsync prevents by catching every exception.
                                await Task.WhenAll(frameUpdateTasks);
                            }
                        })
                        .Task.Unwrap();

                    // If any player's state does not match the application's play state, pause all players.
                    if (this.IsUpdatingPlayerState == false)
                    {
                        // The whole mismatch check, including refreshing
                        // playerLastFrameUpdateTimes, is skipped while IsUpdatingPlayerState is
                        // true.
                        bool mismatch = false;
                        List<IVideoPlayerViewModel> mismatchedPlayers = new ();
                        foreach (KeyValuePair<IVideoPlayerViewModel, bool> kvp in playerUpdateStatus)
                        {
                            if (this._autoFrameUpdateCts?.IsCancellationRequested ?? true)
                            {
                                return;
                            }

                            IVideoPlayerViewModel player = kvp.Key;
                            if (player.MediaPlayer == null)
                            {
                                continue;
                            }

                            // For example, IsPlaying true with a Paused player, or IsPlaying false
                            // with a Playing player, is a mismatch; IsPlaying false with a Paused
                            // player is not.
                            bool stateMismatch =
                                (this.IsPlaying && player.State != PlayerState.Playing)
                                || (this.IsPlaying == false && player.State == PlayerState.Playing);
                            if (stateMismatch)
                            {
                                // Only count players that have not reached their end.
                                if (player.CombinedCurrentTimeMilliseconds < player.CombinedEndTimeMilliseconds
                                    && player.MediaPlayer.Time < player.EndTimeMilliseconds
                                    && player.State != PlayerState.Ended)
                                {
                                    // A player at or past its end is not counted: with
                                    // CombinedCurrentTimeMilliseconds 60000 and
                                    // CombinedEndTimeMilliseconds 60000 the first test fails, so a
                                    // finished clip never pauses the others.
                                    mismatch = true;
                                    mismatchedPlayers.Add(player);
                                }
                            }

                            // Update last frame update time for players that were just updated.
                            if (kvp.Value)
                            {
                                // Stamps with DateTime.Now after the updates rather than
                                // eventTime, and only for players whose update was due this pass.
                                playerLastFrameUpdateTimes[player.Key] = DateTime.Now;
                            }
                        }

                        if (mismatch)
                        {
                            const string tag = "VideoVm.Mismatch";
                            DebugLogger.Debug(
                                tag,
                                $"pausing all (isPlaying={this.IsPlaying}): {string.Join(" | ", mismatchedPlayers.Select(p => $"{DebugLogger.PlayerId(p.Key)} state={p.State} time={p.MediaPlayer?.Time}ms endTime={p.EndTimeMilliseconds}ms combinedCurrent={p.CombinedCurrentTimeMilliseconds}ms combinedEnd={p.CombinedEndTimeMilliseconds}ms"))}");
                            // One pause broadcast covers all players, however many disagreed;
                            // IsPlaying itself is not changed here.
                            IServiceHelper.Send(PlayerStateChangeMessage.Create(PlayerState.Paused));
                        }
                    }

                    // Calculate how long the event loop took to execute.
                    TimeSpan eventLoopTime = DateTime.Now - eventTime;

                    // Calculate the delay to match the auto-update interval exactly
                    TimeSpan interval = autoUpdateInterval ?? TimeSpan.FromMilliseconds(100);
                    // For example, with a 100 ms interval and a pass that took 30 ms, the delay is
                    // 70 ms, so passes start about 100 ms apart.
                    TimeSpan delayTime = interval - eventLoopTime;

                    // If the event loop took longer than the interval, ensure a minimum delay to prevent CPU thrashing.
                    if (delayTime < TimeSpan.FromMilliseconds(50))
                    {
                        // For example, a pass of 80 ms leaves 20 ms, which is raised to 50 ms, so
                        // that cycle lasts about 130 ms instead of 100.
                        delayTime = TimeSpan.FromMilliseconds(50);
                    }

                    // Wait for the calculated delay.
                    await Task.Delay(delayTime);
                }
                catch (OperationCanceledException)
                {
                    // Expected when cancellation is requested.
                    break;
                }
                catch (Exception ex)
                {
                    DebugLogger.Debug("VideoVm.AutoUpdate", $"frame update pass failed: {ex.Message}");
                    await Task.Delay(TimeSpan.FromMilliseconds(50));
                }
            }

            // Clears the loop's locals once the loop has ended, whether by cancellation, shutdown
            // or a caught OperationCanceledException.
            settingsModel = null;
            playerLastFrameUpdateTimes = null;
        }

        /// <summary>
        /// Safely updates a player's frame with proper error handling and threading.
        /// </summary>
        /// <param name="player">The player to update.</param>
        /// <param name="eventTime">The event time.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        internal static async Task AutoUpdateFrameSafelyAsync(IVideoPlayerViewModel player, DateTime eventTime)
        {
            // Every exception is caught, so one player's failed update cannot fault the shared
            // Task.WhenAll or stop the updates of the other players.
            try
            {
                await player.MediaPlayer.AutoUpdateFrameAsync(eventTime);
            }
            catch
            {
                // Silently handle frame update failures to prevent crashes
            }
        }

    }
}
