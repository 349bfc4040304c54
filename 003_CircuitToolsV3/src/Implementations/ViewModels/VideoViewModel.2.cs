/*
 * Holds the shared playback state for a set of video players: play, pause and stop button images,
 * selectable playback speeds, stored positions and the player list. The constructor starts a
 * background loop. On each pass it copies the player list on the UI dispatcher and asks every
 * media player whether its frame should be auto-updated. It then runs those updates on the
 * dispatcher. Unless IsUpdatingPlayerState is set, it next checks each player's state against
 * IsPlaying and sends a pause message when a player is out of step before its end. The loop ends
 * when the cancellation source is cancelled or cleared, or when no application dispatcher exists.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CircuitToolsV3.Behaviours;
using CircuitToolsV3.Classes;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Implementations.Utilities;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Melmevo.DataTypes;
using Melmevo.Utilities;
using NumberWrapper = CircuitToolsV3.Implementations.Classes.NumberWrapper;
using Timer = System.Timers.Timer;

namespace CircuitToolsV3.Implementations.ViewModels;

public class VideoViewModel : ObservableObject, IVideoViewModel
{
    /// <summary>
    /// Created and started in the constructor and cancelled in the finalizer; the loop polls this
    /// source's IsCancellationRequested between steps rather than passing the token to its awaits.
    /// </summary>
    private Task? _autoFrameUpdateTask = null;
    private CancellationTokenSource? _autoFrameUpdateCts = null;
    private double aspectRatioBackingField = 1.33;
    private IVideoPlayerViewModel? controllingPlayerBackingField = null;
    private IVideoPlayerViewModel? fullScreenWindowVideoPlayerBackingField = null;
    private ObservableCollection<NumberWrapper> availablePlaybackSpeedsBackingField = [];
    private StopState lastStopStateBackingField;
    private ImageSource playButtonImageSourceBackingField = new BitmapImage();
    private ImageSource stopButtonImageSourceBackingField = new BitmapImage();
    private decimal lastPlayedFromPositionBackingField;
    private decimal currentStopPositionBackingField;
    private Timer playbackTimerBackingField = new();
    private NumberWrapper playbackSpeedBackingField;
    private long lastPlayerVmTimeMillisecondsBackingField = 0L;  
    private long lastVlcPlayerTimeMillisecondsBackingField = 0L; 
    private long lastVlcPlayerTimestampBackingField = 0L;        
    private bool isPlayingBackingField;

    public ObservableCollection<IVideoPlayerViewModel> Players { get; set; } = [];

    public VideoViewModel()
    {
        // Players added or removed change AspectGridVisible, so the handler re-raises its change
        // notification.
        Players.CollectionChanged += OnPlayersChanged;

        // OrderBy sorts by Value, so the list reads 0.25, 0.5, 1, 2, 4 whatever order the entries
        // are declared in.
        AvailablePlaybackSpeeds = new ObservableCollection<NumberWrapper>(new List<NumberWrapper>
        {
            new NumberWrapper("x 1", 1.0) { IsSelected = true },
            new NumberWrapper("x 2", 2.0),
            new NumberWrapper("x 4", 4.0),
            new NumberWrapper("x 0.5", 0.5),
            new NumberWrapper("x 0.25", 0.25)
        }.OrderBy(x => x.Value));

        // Picks the "x 1" entry, the only one marked selected, and writes the backing field
        // directly so no PlaybackRateChangedMessage is sent during construction.
        playbackSpeedBackingField = AvailablePlaybackSpeeds.First(i => i.IsSelected);
        
        PlayButtonImages = new Dictionary<PlayState, ImageSource>
        {
            { PlayState.Play, new BitmapImage(new Uri("pack://application:,,,/CircuitToolsV3;component/Images/Large/playback-play.png")) },
            { PlayState.Pause, new BitmapImage(new Uri("pack://application:,,,/CircuitToolsV3;component/Images/Large/playback-pause.png")) }
        };
        PlayButtonImageSource = PlayButtonImages[PlayState.Play]; 
        
        StopButtonImages = new Dictionary<StopState, ImageSource>
        {
            { StopState.Stop, new BitmapImage(new Uri("pack://application:,,,/CircuitToolsV3;component/Images/Large/playback-stop.png")) },
            { StopState.LastPosition, new BitmapImage(new Uri("pack://application:,,,/CircuitToolsV3;component/Images/Large/playback-previous.png")) },
            { StopState.StartPosition, new BitmapImage(new Uri("pack://application:,,,/CircuitToolsV3;component/Images/Large/playback-first.png")) }
        };
        StopButtonImageSource = StopButtonImages[StopState.Stop];

        _autoFrameUpdateCts = new CancellationTokenSource();
        // The task runs AutoFrameUpdate with the same source's token, so both the task and the
        // loop's checks see one cancellation.
        _autoFrameUpdateTask = new Task(AutoFrameUpdate, _autoFrameUpdateCts.Token);
        _autoFrameUpdateTask.Start();

    }

    /// <summary>
    /// Cancels and then disposes the source and sets it to null. From then on, the loop's
    /// "?.IsCancellationRequested ?? true" checks yield true and the while test "null == false"
    /// fails, so any pass still running exits.
    /// </summary>
    ~VideoViewModel()
    {
        Players.CollectionChanged -= OnPlayersChanged;
        
        if (_autoFrameUpdateCts != null)
        {
            _autoFrameUpdateCts.Cancel();
            _autoFrameUpdateCts.Dispose();
            _autoFrameUpdateCts = null;
        }

        try
        {
            // A task that ended through cancellation makes Wait throw an AggregateException
            // wrapping OperationCanceledException, which the filter below swallows; other
            // exceptions propagate out of the finalizer.
            _autoFrameUpdateTask!.Wait();
        }
        catch (AggregateException e) when (e.InnerException is OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Tracks whether the video playback is currently playing.
    /// </summary>
    public bool IsPlaying
    {
        get => isPlayingBackingField;
        set
        {
            SetProperty(ref isPlayingBackingField, value);
        }
    }

    public long LastPlayerVmTimeMilliseconds
    {
        get => lastPlayerVmTimeMillisecondsBackingField;
        set
        {
            SetProperty(ref lastPlayerVmTimeMillisecondsBackingField, value);
        }
    }

    public long LastVlcPlayerTimeMilliseconds
    {
        get => lastVlcPlayerTimeMillisecondsBackingField;
        set
        {
            SetProperty(ref lastVlcPlayerTimeMillisecondsBackingField, value);
        }
    }

    public long LastVlcPlayerTimestamp
    {
        get => lastVlcPlayerTimestampBackingField;
        set
        {
            SetProperty(ref lastVlcPlayerTimestampBackingField, value);
        }
    }

    private void OnPlayersChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(AspectGridVisible));
    }

    public IVideoPlayerViewModel? ControllingPlayer
    {
        get => controllingPlayerBackingField;
        set
        {
            SetProperty(ref controllingPlayerBackingField, value);
        }
    }

    public IVideoPlayerViewModel? FullScreenWindowVideoPlayer
    {
        get => fullScreenWindowVideoPlayerBackingField;
        set
        {
            SetProperty(ref fullScreenWindowVideoPlayerBackingField, value);
        }
    }

    public Visibility AspectGridVisible
    {
        get
        {
            // Collapsed only while the player list is empty, Visible as soon as it holds one
            // player.
            return !Players.Any() ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    public double AspectRatio
    {
        get => aspectRatioBackingField;
        set => SetProperty(ref aspectRatioBackingField, value);
    }

    public ObservableCollection<NumberWrapper> AvailablePlaybackSpeeds
    {
        get => availablePlaybackSpeedsBackingField;
        set => SetProperty(ref availablePlaybackSpeedsBackingField, value);
    }

    public NumberWrapper PlaybackSpeed
    {
        get => playbackSpeedBackingField;
        set
        {
            SetProperty(ref playbackSpeedBackingField, value);
            // Sends the speed as a float even when SetProperty found the value unchanged; choosing
            // "x 0.5" sends 0.5f. A null value throws here because of the dereference.
            IServiceHelper.Send(PlaybackRateChangedMessage.Create(Convert.ToSingle(value!.Value)));
        }
    }

    /// <summary>
    /// While set, the frame update loop skips its playback stop detection.
    /// </summary>
    public bool IsUpdatingPlayerState
    {
        get;
        set;
    } = false;

    public ImageSource PlayButtonImageSource
    {
        get => playButtonImageSourceBackingField;
        set => SetProperty(ref playButtonImageSourceBackingField, value);
    }

    public ImageSource StopButtonImageSource
    {
        get => stopButtonImageSourceBackingField;
        set => SetProperty(ref stopButtonImageSourceBackingField, value);
    }

    public StopState LastStopState
    {
        get => lastStopStateBackingField;
        set => SetProperty(ref lastStopStateBackingField, value);
    }

    public Dictionary<PlayState, ImageSource> PlayButtonImages
    {
        get;
    }

    public Dictionary<StopState, ImageSource> StopButtonImages
    {
        get;
    }

    public decimal LastPlayedFromPosition
    {
        get => lastPlayedFromPositionBackingField;
        set => SetProperty(ref lastPlayedFromPositionBackingField, value);
    }

    public decimal CurrentStopPosition
    {
        get => currentStopPositionBackingField;
        set => SetProperty(ref currentStopPositionBackingField, value);
    }

    public bool VideoDisplayTextEnabled
    {
        // Reads and writes go straight to the settings service; this property raises no change
        // notification of its own.
        get => IServiceHelper.GetService<IGeneralSettingsModel>().VideoDisplayTextEnabled;
        set => IServiceHelper.GetService<IGeneralSettingsModel>().VideoDisplayTextEnabled = value;
    }

    public Timer PlaybackTimer
    {
        get => playbackTimerBackingField;
        set => SetProperty(ref playbackTimerBackingField, value);
    }

    /// <summary>
    /// Runs the frame update loop described above until cancellation or dispatcher loss.
    /// OperationCanceledException thrown anywhere inside ends it quietly.
    /// </summary>
    private async Task UpdatePlayers()
    {
        try
        {
            var settings = IServiceHelper.GetService<IGeneralSettingsModel>();
            // Keyed by player.Key and kept across passes, so each player's last update time
            // survives between iterations; entries are never removed.
            var lastEventTimes = new Dictionary<string, DateTime>();

            while (_autoFrameUpdateCts?.IsCancellationRequested == false)
            {
                // With no application dispatcher, nothing can be marshalled to the UI thread, so
                // the loop stops instead of throwing.
                if (Application.Current?.Dispatcher is null)
                {
                    return;
                }

                var eventTime = DateTime.Now;
                TimeSpan? autoUpdateInterval = null;
                // Rebuilt each pass; it records, for every player with a media player, whether its
                // frame is due this time.
                var playerUpdateStatus = new Dictionary<IVideoPlayerViewModel, bool>();

                // The list is copied on the UI thread because Players is bound there, and the loop
                // then works on the copy so changes to the collection cannot disturb it.
                foreach (IVideoPlayerViewModel player in new ConcurrentQueue<IVideoPlayerViewModel>(Application.Current.Dispatcher.Invoke(() => Players.ToList())))
                {
                    if (_autoFrameUpdateCts?.IsCancellationRequested ?? true)
                    {
                        return;
                    }
                    if (player.MediaPlayer is null)
                    {
                        continue;
                    }
                    
                    // The first player that supplies an interval sets the pacing for the whole
                    // pass.
                    autoUpdateInterval ??= player.MediaPlayer.AutoUpdateInterval;
                    
                    // A player seen for the first time gets this pass's time as its last event, so
                    // its timeSinceUpdate starts at zero.
                    if (!lastEventTimes.TryGetValue(player.Key, out DateTime lastEventTime))
                    {
                        lastEventTime = eventTime;
                        lastEventTimes[player.Key] = lastEventTime;
                    }

                    TimeSpan timeSinceSeek = eventTime - player.MediaPlayer.LastSeekTime;
                    TimeSpan timeSinceUpdate = eventTime - lastEventTime;

                    // The media player decides from its controlling role, the total player count,
                    // the session mode, and the time since its last seek and last update.
                    bool shouldUpdate = player.MediaPlayer.ShouldAutoUpdateFrame(
                        player.IsControllingPlayer,
                        Players.Count,
                        settings.SessionMode,
                        timeSinceSeek,
                        timeSinceUpdate);

                    playerUpdateStatus[player] = shouldUpdate;
                }

                // InvokeAsync yields a dispatcher operation whose result is the inner Task. The
                // first await gets that Task and the second waits until every selected frame
                // update has finished before the state check runs.
                await await Application.Current.Dispatcher.InvokeAsync(async () =>
                {
                    if (_autoFrameUpdateCts?.IsCancellationRequested ?? true)
                    {
                        return;
                    }

                    foreach (IVideoPlayerViewModel player in playerUpdateStatus.Where(x => x.Value).Select(x => x.Key))
                    {
                        if (_autoFrameUpdateCts?.IsCancellationRequested ?? true)
                        {
                            return;
                        }
                        if (player.MediaPlayer is null)
                        {
                            continue;
                        }
                        
                        try
                        {
                            // Exceptions from one player's update are swallowed so the remaining
                            // players still update in this pass.
                            await player.MediaPlayer.AutoUpdateFrameAsync(eventTime);
                        }
                        catch
                        {

                        }
                    }
                });

                // Detect players whose state no longer matches the overall playback state
                if (!IsUpdatingPlayerState)
                {
                    // Despite its name, this becomes true as soon as any single player is found
                    // out of step.
                    bool allPlayersStopped = false;
                    
                    foreach (var playerEntry in playerUpdateStatus)
                    {
                        if (_autoFrameUpdateCts?.IsCancellationRequested ?? true)
                            return;

                        IVideoPlayerViewModel player = playerEntry.Key;
                        if (player.MediaPlayer is null)
                            continue;

                        // Player state differs from IsPlaying while the player has not reached its end
                        if ((IsPlaying && player.State != PlayerState.Playing) ||
                            (!IsPlaying && player.State == PlayerState.Playing))
                        {
                            // Only counts a mismatch before the end: if IsPlaying is true and a
                            // player is paused at 5000 ms with EndTimeMilliseconds 60000 and a
                            // state other than Ended, this is set. A player at or past its end
                            // time does not count.
                            if (player.MediaPlayer.Time < player.EndTimeMilliseconds && player.State != PlayerState.Ended)
                            {
                                allPlayersStopped = true;
                            }
                        }

                        // Update last event time for this player
                        if (playerEntry.Value)
                        {
                            // Only players that were updated get a fresh time, so a skipped
                            // player's timeSinceUpdate keeps growing until ShouldAutoUpdateFrame
                            // selects it.
                            lastEventTimes[player.Key] = DateTime.Now;
                        }
                    }

                    if (allPlayersStopped)
                    {
                        // A single Paused message goes out per pass, however many players were out
                        // of step.
                        IServiceHelper.Send(PlayerStateChangedMessage.Create(PlayerState.Paused));
                    }
                }

                TimeSpan eventDuration = DateTime.Now - eventTime;
                // The pass's own duration is subtracted to keep a steady rhythm. With a 40 ms
                // interval and a 15 ms pass the delay is 25 ms. With no interval and a 120 ms
                // pass, 100 − 120 is negative, so the delay falls back to 100 ms.
                TimeSpan interval = (autoUpdateInterval ?? TimeSpan.FromMilliseconds(100)) - eventDuration;
                if (interval < TimeSpan.Zero)
                {
                    interval = TimeSpan.FromMilliseconds(100);
                }

                await Task.Delay(interval);
            }
        }
        catch (OperationCanceledException)
        {
            
        }
    }

    /// <summary>
    /// Wraps the awaitable loop in a parameterless void method so it fits the Action overload of
    /// the Task constructor.
    /// </summary>
    private async void AutoFrameUpdate()
    {
        await UpdatePlayers();
    }
}
