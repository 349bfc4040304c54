/*
 * Wraps an FFME media element as one of the session's synchronised video players, mapping its
 * playback states and events onto the shared base-player model. The constructor only stores the
 * media as pending and wires events; InitialiseAsync then loads it through ChangeMedia, which
 * reaches UpdateMedia to open the file. Decoder options applied while opening trade picture
 * fidelity for low CPU use and low latency. ShouldAutoUpdateFrame limits how often each player
 * refreshes its frame in the moments after a seek. DisposeMediaPlayer detaches the handlers and
 * closes the element under a time limit.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using Melmevo.Utilities;
using Unosquare.FFME;
using Unosquare.FFME.Common;

namespace CircuitToolsV3.Implementations.Classes;

/// <summary>
/// FFME media player implementation with hardware acceleration.
/// </summary>
public partial class FFMEMediaPlayer : Implementations.Classes.MediaPlayers.BaseMediaPlayer
{
  #region Private Variables

  #endregion

  #region Controls

  /// <summary>
  /// The MVVM toolkit generates a MediaPlayer property from this field, and every member below
  /// works through that property.
  /// </summary>
  [ObservableProperty]
  public MediaElement _mediaPlayer;

  #endregion

  #region Public Properties
  public override PlayerState State
  {
    get
    {
      // The base class's transition flags take precedence, so the element's own playback state is
      // reported only when no initialise, restart or media change is in progress.
      if (this.Initialising) return PlayerState.Initialising;
      if (this.AwaitingRestart) return PlayerState.AwaitingRestart;
      if (this.ChangingMedia) return PlayerState.ChangingMedia;

      // FFME's Manual state, used for frame stepping, is reported as Paused.
      return this.MediaPlayer.MediaState switch
      {
        MediaPlaybackState.Play => PlayerState.Playing,
        MediaPlaybackState.Pause or MediaPlaybackState.Manual => PlayerState.Paused,
        MediaPlaybackState.Stop => PlayerState.Stopped,
        _ => PlayerState.Undefined,
      };
    }
  }
  /// <summary>
  /// A null position, such as before any media is open, reads as 0 ms.
  /// </summary>
  public override long Time => (long)(this.MediaPlayer.ActualPosition?.TotalMilliseconds ?? 0);
  public override double Fps => this.MediaPlayer.VideoFrameRate;

  public override bool Muted => this.MediaPlayer.IsMuted;

  /// <summary>
  /// Frame interval in ms. 25ms = ~40fps max auto-update rate per player.
  /// </summary>
  public override TimeSpan AutoUpdateInterval => TimeSpan.FromMilliseconds(25);
  #endregion

  #region Constructor
  /// <summary>
  /// Initialises a new instance of the <see cref="FFMEMediaPlayer"/> class.
  /// </summary>
  /// <param name="media">The media to use to initialise the player.</param>
  /// <param name="displayText">The text to display in the video player.</param>
  public FFMEMediaPlayer(MediaMetadata media, bool showLapName, string displayText, IGeneralSettingsModel iGeneralSettingsModel)
  {
    // Players start muted and without scrubbing, so they stay silent until SetMute is called.
    _mediaPlayer = new()
    {
      IsMuted = true,
      ScrubbingEnabled = false 
    };

    _mediaPlayer.RendererOptions.VideoImageType = VideoRendererImageType.InteropBitmap;

    // The constructor opens nothing; the media stays pending until InitialiseAsync runs
    // ChangeMedia.
    this.PendingMediaChange = media;

    // Initial message to display in the video player.
    this.SetDisplayText(displayText);

    // These handlers stay attached for the element's lifetime and are removed in
    // DisposeMediaPlayer.
    this.MediaPlayer.BufferingStarted += this.OnBufferingStarted;
    this.MediaPlayer.BufferingEnded += this.OnBufferingEnded;
    this.MediaPlayer.MediaOpening += this.OnMediaOpening;
    this.MediaPlayer.MediaStateChanged += this.OnMediaStateChanged;
    this.MediaPlayer.MediaEnded += this.OnMediaEnded;
  }

  #endregion

  #region Private Methods

  /// <summary>
  /// Handles buffering started event.
  /// </summary>
  private void OnBufferingStarted(object? sender, EventArgs e) => OnBuffering(this.MediaPlayer.BufferingProgress);

  /// <summary>
  /// Handles buffering ended event.
  /// </summary>
  private void OnBufferingEnded(object? sender, EventArgs e) => OnBuffering(1);

  /// <summary>
  /// Called when media is opening - configure hardware acceleration.
  /// </summary>
  private void OnMediaOpening(object? sender, MediaOpeningEventArgs e)
  {
    // Force single-threaded decode to minimise CPU contention between players
    e.Options.DecoderParams["threads"] = "1";
    // These entries are handed to the FFmpeg decoder as it opens the stream, so they apply to each
    // media opened.
    e.Options.DecoderParams["thread_type"] = "frame";
    e.Options.DecoderParams["lowres"] = "0";
    // Enable hardware acceleration
    e.Options.DecoderParams["hwaccel"] = "auto";
    e.Options.VideoHardwareDevice = e.Options.VideoStream?.HardwareDevices?.FirstOrDefault();
    // With "auto", FFmpeg selects the device and output format itself.
    e.Options.DecoderParams["hwaccel_device"] = "auto";
    e.Options.DecoderParams["hwaccel_output_format"] = "auto";
    e.Options.DecoderParams["thread_queue_size"] = "8";
    e.Options.DecoderParams["buffer_size"] = "16384";
    e.Options.DecoderParams["max_delay"] = "0";
    e.Options.DecoderParams["fflags"] = "+genpts+discardcorrupt";
    e.Options.DecoderParams["flags"] = "+low_delay";
    // "bidir" makes FFmpeg skip decoding B-frames, which lowers the decode load.
    e.Options.DecoderParams["skip_frame"] = "bidir";
    // FFmpeg's scale filter with -1 keeps the aspect ratio, so a 1920x1080 source comes out at
    // 1280x720.
    e.Options.VideoFilter = "scale=-1:720";
  }

  /// <summary>
  /// Handles media state changed event.
  /// </summary>
  private void OnMediaStateChanged(object? sender, MediaStateChangedEventArgs e)
  {
    // Each FFME state is passed on as the matching command with publish set; states outside this
    // switch send no command.
    switch (e.MediaState)
    {
      case MediaPlaybackState.Play:
        this.OnCompleteCommand(CommandType.Play, true);
        break;
      case MediaPlaybackState.Pause:
      case MediaPlaybackState.Manual:
        this.OnCompleteCommand(CommandType.Pause, true);
        break;
      case MediaPlaybackState.Stop:
        this.OnCompleteCommand(CommandType.Stop, true);
        break;
    }

    // Listeners get a state-change notice for every FFME state change, including ones the switch
    // skips.
    this.OnStateChanged();
  }

  private void OnMediaEnded(object? sender, EventArgs e)
  {
    this.OnEndReached();
  }

  /// <summary>
  /// This function gets called when the video player is no longer required.
  /// It unsubscribes from the media element events, closes the media element and disposes of it.
  /// </summary>
  protected override void DisposeMediaPlayer()
  {
    // The base cleanup runs first, before the element is detached and closed.
    base.DisposeMediaPlayer();

    // The handlers are detached before Close so the closing element raises no events into a player
    // being torn down.
    this.MediaPlayer.BufferingStarted -= this.OnBufferingStarted;
    this.MediaPlayer.BufferingEnded -= this.OnBufferingEnded;
    this.MediaPlayer.MediaOpening -= this.OnMediaOpening;
    this.MediaPlayer.MediaStateChanged -= this.OnMediaStateChanged;
    this.MediaPlayer.MediaEnded -= this.OnMediaEnded;

    // Close FFME with a 5-second timeout to prevent UI hang
    try
    {
      // Close runs on a thread-pool task, and the caller waits for it for at most five seconds; on
      // timeout the wait gives up, logs, and disposal continues.
      if (!Task.Run(async () => await this.MediaPlayer.Close()).Wait(TimeSpan.FromSeconds(5)))
      {
        RLLogger.GetLogger().LogShortMessage("FFMEMediaPlayer.Close() timed out after 5 seconds.");
      }
    }
    catch (Exception ex)
    {
      // A faulted Close surfaces here from Wait and is logged as non-fatal, so disposal still
      // reaches Dispose.
      RLLogger.GetLogger().LogException(ex, isFatal: false);
    }

    // The element is disposed whether Close finished, timed out or failed.
    this.MediaPlayer.Dispose();
  }
  #endregion

  #region Overrides
  /// <summary>
  /// Initialise the video player control.
  /// </summary>
  /// <param name="iVideoPlayerViewModel">The video player ViewModel that contains this video player control.</param>
  public async override Task InitialiseAsync(IVideoPlayerViewModel iVideoPlayerViewModel)
  {
    await this.ApplyMediaChangeAsync();
  }

  public override bool ShouldAutoUpdateFrame(bool isControllingPlayer, int playerCount, SessionMode sessionMode, TimeSpan timeSinceLastSeek, TimeSpan timeSinceLastAutoUpdate)
  {
    // The base class can veto first; the checks below only narrow its answer further.
    if (!base.ShouldAutoUpdateFrame(isControllingPlayer, playerCount, sessionMode, timeSinceLastSeek, timeSinceLastAutoUpdate))
      return false;

    // Only update frames shortly after a seek
    if (timeSinceLastSeek > this.AutoUpdateInterval * 4)
    {
      // Refreshes are allowed only within four intervals of the last seek, so 100 ms with the 25
      // ms interval.
      return false;
    }

    // Controller updates at reduced rate
    if (isControllingPlayer)
    {
      // A controlling player refreshes at most once per interval, so its gap must exceed 25 ms.
      return timeSinceLastAutoUpdate > this.AutoUpdateInterval;
    }

    // Followers update based on how many players are in the session.
    int thisPlayerMinusOne = playerCount - 1;
    // Followers are staggered so they don't all seek at the same time
    int followerIndex = Math.Max(0, thisPlayerMinusOne - 1);
    // The follower delay is two intervals plus 20 ms for each player beyond two: with 2 players,
    // 50 ms; with 3, 50 + 20 = 70 ms; with 4, 90 ms.
    int requiredIntervalMilliseconds = (int)(this.AutoUpdateInterval * 2).TotalMilliseconds + (followerIndex * 20);
    return timeSinceLastAutoUpdate > TimeSpan.FromMilliseconds(requiredIntervalMilliseconds);
  }

  /// <summary>
  /// Plays the currently loaded media.
  /// </summary>
  protected override void Play() => this.MediaPlayer.Play();
  /// <summary>
  /// Pauses the currently playing media.
  /// </summary>
  protected override void Pause() => this.MediaPlayer.Pause();
  /// <summary>
  /// Stops the currently playing media.
  /// </summary>
  protected override void Stop() => this.MediaPlayer.Stop();
  /// <summary>
  /// This sets the mute state of the media player.
  /// </summary>
  /// <param name="mute">True if muted else false.</param>
  protected override void SetMute(bool mute) => this.MediaPlayer.IsMuted = mute;

  /// <summary>
  /// SpeedRatio sets the playback speed, where 1 is normal speed.
  /// </summary>
  protected override void SetRate(double rate) => this.MediaPlayer.SpeedRatio = rate;
  /// <summary>
  /// Calls the NextFrame method on the media player.
  /// </summary>
  protected override void NextFrame() => this.MediaPlayer.StepForward();
  /// <summary>
  /// Updates the media on the media player.
  /// </summary>
  /// <param name="media">The media to use for the media player.</param>
  protected override async Task UpdateMedia(MediaMetadata? media)
  {
    // A null media changes nothing and keeps the current Media.
    if (media is null) return;

    // Media becomes the new value only once FFME has opened the file; a failed open keeps the
    // current Media, and an exception from Open fails the media change.
    if (await this.MediaPlayer.Open(new Uri(media.Path)))
    {
      this.Media = media;
    }
  }
  /// <summary>
  /// Seeks the media to a specific timespan into the video.
  /// </summary>
  /// <param name="time">The timespan that represents where in the video to seek to.</param>
  protected override void UpdateTime(TimeSpan time) => this.MediaPlayer.Seek(time);
  /// <summary>
  /// Updates the message displayed in the media player.
  /// While FFME has an overload for this, it isnt worth rendering the frame just to display this message for such little time.
  /// That is the reason why this function doesnt do anything.
  /// </summary>
  /// <param name="text">The message to display.</param>
  /// <param name="parameters">Parameters for the message, these could be used to highlight text for example.</param>
  protected override void SetDisplayText(string text, params (object Parameter, object Value)[] parameters)
  {
    // The comment above explains why this does nothing.
  }
  #endregion
}
