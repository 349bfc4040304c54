/*
 * Wraps an FFME MediaElement as a BaseMediaPlayer, so the base class drives playback through the
 * small protected overrides and reads position, frame rate and state back from the element. The
 * constructor creates a muted element, stores the requested media without opening it, and
 * subscribes to the element's events. InitialiseAsync then hands that stored media to
 * HandlePendingMediaChange. The element's own state changes are fed back as internal commands and
 * state-change notifications. Disposal runs the base cleanup, detaches those handlers, and closes
 * and disposes the element.
 */
using System.IO;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using Unosquare.FFME;
using Unosquare.FFME.Common;

namespace CircuitToolsV3.Implementations.Classes;

public partial class FFMEMediaPlayer : BaseMediaPlayer
{
    #region media player

    /// <summary>
    /// The CommunityToolkit source generator turns this field into a public MediaPlayer property
    /// with change notification, which the rest of the class uses.
    /// </summary>
    [ObservableProperty]
    private MediaElement _mediaPlayer;

    public override PlayerState State
    {
        get
        {
            // The base flags are checked before the element's playback state, and in this order,
            // so Initialising outranks AwaitingRestart, which outranks ChangingMedia.
            if ( Initialising ) return PlayerState.Initialising;
            if ( AwaitingRestart ) return PlayerState.AwaitingRestart;
            if ( ChangingMedia ) return PlayerState.ChangingMedia;
            
            // Manual is reported as Paused, the same mapping OnMediaStateChanged uses.
            return MediaPlayer.MediaState switch
            {
                MediaPlaybackState.Play => PlayerState.Playing,
                MediaPlaybackState.Pause => PlayerState.Paused,
                MediaPlaybackState.Manual => PlayerState.Paused,
                MediaPlaybackState.Stop => PlayerState.Stopped,
                _ => PlayerState.Undefined
            };
        }
    }

    /// <summary>
    /// ActualPosition is nullable and a null position yields 0; the cast truncates fractions, so
    /// 1234.9 ms becomes 1234.
    /// </summary>
    public override long Time => (long)(MediaPlayer.ActualPosition?.TotalMilliseconds ?? 0);
    public override double Fps => MediaPlayer.VideoFrameRate;
    public override bool Muted => MediaPlayer.IsMuted;

    /// <summary>
    /// This 25 ms interval is the unit ShouldAutoUpdateFrame scales its thresholds from.
    /// </summary>
    public override TimeSpan AutoUpdateInterval => TimeSpan.FromMilliseconds(25);

    #endregion

    #region constructor

    public FFMEMediaPlayer(MediaMetadata media, bool showLapName, string displayText, IGeneralSettingsModel iGeneralSettingsModel)
        : base(iGeneralSettingsModel)
    {
        // Initialise the media player
        _mediaPlayer = new MediaElement
        {
            IsMuted = true,  
            ScrubbingEnabled = false,
        };
        _mediaPlayer.RendererOptions.VideoImageType = VideoRendererImageType.InteropBitmap;
        
        // The media is only recorded here and is opened later by InitialiseAsync.
        PendingMediaChange = media;

        // This resolves to this class's override, which does nothing.
        SetDisplayText(displayText);

        _mediaPlayer.BufferingStarted += OnBufferingStarted;
        _mediaPlayer.BufferingEnded += OnBufferingEnded;
        _mediaPlayer.MediaOpening += OnMediaOpening;
        _mediaPlayer.MediaStateChanged += OnMediaStateChanged;
        _mediaPlayer.MediaEnded += OnMediaEnded;
    }

    #endregion

    #region initialisation

    /// <summary>
    /// Applies the media stored by the constructor.
    /// </summary>
    public override async Task InitialiseAsync(IVideoPlayerViewModel iVideoPlayerViewModel)
    {
        await HandlePendingMediaChange();
    }

    #endregion

    #region sync

    public override bool ShouldAutoUpdateFrame(
        bool isControllingPlayer,
        int playerCount,
        SessionMode sessionMode,
        TimeSpan timeSinceLastSeek,
        TimeSpan timeSinceLastAutoUpdate)
    {
        if (!base.ShouldAutoUpdateFrame(
                isControllingPlayer,
                playerCount,
                sessionMode,
                timeSinceLastSeek,
                timeSinceLastAutoUpdate)) return false;
        
        // With the 25 ms interval, auto updates happen only within 100 ms of the last seek.
        if (timeSinceLastSeek > AutoUpdateInterval * 4) return false;
        
        // Auto update after seek has finished
        if (isControllingPlayer) return timeSinceLastAutoUpdate > AutoUpdateInterval;
        
        // The delay is staggered by player count. With three players, sequence is 3 - 1 - 1 = 1,
        // giving 50 + 20 = 70 ms. With one or two players it clamps to 0, giving 50 ms.
        int sequence = playerCount - 1;
        sequence = Math.Max(0, sequence - 1);
        int refreshOffset = (int)(AutoUpdateInterval * 2).TotalMilliseconds + sequence * 20;
            
        return timeSinceLastAutoUpdate > TimeSpan.FromMilliseconds(refreshOffset);
    }

    #endregion

    #region media player specific handling
    
    protected override void Play() => MediaPlayer.Play();
    protected override void Pause() => MediaPlayer.Pause();
    protected override void Stop() => MediaPlayer.Stop();
    protected override void SetMute(bool mute) => MediaPlayer.IsMuted = mute;
    protected override void SetRate(double rate) => MediaPlayer.SpeedRatio = rate;
    protected override void NextFrame() => MediaPlayer.StepForward();

    /// <summary>
    /// A null media is ignored and the current Media is left as it was. Media is assigned only
    /// after Open has been called.
    /// </summary>
    protected override void UpdateMedia(MediaMetadata? media)
    {
        if (media == null) return;
        MediaPlayer.Open(new Uri(media.Path));
        Media = media;
    }

    protected override void UpdateTime(TimeSpan time) => MediaPlayer.Seek(time);

    protected override void SetDisplayText(string text, params (object, object)[] parameters)
    {
        // This media player does not show any display text
    }

    /// <summary>
    /// Reports the element's current progress when buffering begins; the end handler then reports
    /// 1.0 as complete.
    /// </summary>
    private void OnBufferingStarted(object? sender, EventArgs args) =>
        OnBufferingProgressChanged(MediaPlayer.BufferingProgress);

    private void OnBufferingEnded(object? sender, EventArgs args) =>
        OnBufferingProgressChanged(1.0);

    /// <summary>
    /// Options set in this handler apply to the media being opened, so every open gets the same
    /// decoder settings and the 720-pixel-high scaling.
    /// </summary>
    private void OnMediaOpening(object? sender, MediaOpeningEventArgs args)
    {
        // Set decoder parameters for better performance
        args.Options.DecoderParams["threads"] = "1"; // Preserve timestamp order
        args.Options.DecoderParams["thread_type"] = "frame";
        args.Options.DecoderParams["lowres"] = "0"; // Full resolution
        args.Options.DecoderParams["hwaccel"] = "auto"; // Use hardware acceleration
        args.Options.DecoderParams["hwaccel_device"] = "auto"; // Use hardware acceleration
        args.Options.DecoderParams["hwaccel_output_format"] = "auto"; // Use hardware acceleration
        args.Options.DecoderParams["thread_queue_size"] = "8"; // Set the thread queue size
        args.Options.DecoderParams["buffer_size"] = "16384"; // Set the buffer size
        args.Options.DecoderParams["max_delay"] = "0"; // No muxing delay
        args.Options.DecoderParams["fflags"] = "+genpts+discardcorrupt"; // Discard corrupt frames
        args.Options.DecoderParams["flags"] = "+low_delay"; // Low delay mode
        args.Options.DecoderParams["skip_frame"] = "bidir"; // Skip bidirectional frames
        args.Options.VideoFilter = "scale=-1:720"; // Maintain aspect ratio and set height to 720
    }

    /// <summary>
    /// Keeps the base class's command in step with state changes made by the element itself. States
    /// other than the four listed leave the command unchanged, but the state change is still
    /// raised.
    /// </summary>
    private void OnMediaStateChanged(object? sender, MediaStateChangedEventArgs args)
    {
        switch (args.MediaState)
        {
            case MediaPlaybackState.Play: SetPlayerCommandInternal(CommandType.Play); break;
            case MediaPlaybackState.Pause: SetPlayerCommandInternal(CommandType.Pause); break;
            case MediaPlaybackState.Manual: SetPlayerCommandInternal(CommandType.Pause); break;
            case MediaPlaybackState.Stop: SetPlayerCommandInternal(CommandType.Stop); break;
        }
        RaiseStateChanged();
    }

    private void OnMediaEnded(object? sender, EventArgs args) => HandleEnd();
    
    /// <summary>
    /// Handlers are detached before closing, so the element's events no longer reach this instance.
    /// Close is run on a thread-pool task and waited for, so it finishes before Dispose is called.
    /// </summary>
    protected override void DisposeMediaPlayer()
    {
        base.DisposeMediaPlayer();
        MediaPlayer.BufferingStarted -= OnBufferingStarted;
        MediaPlayer.BufferingEnded -= OnBufferingEnded;
        MediaPlayer.MediaOpening -= OnMediaOpening;
        MediaPlayer.MediaStateChanged -= OnMediaStateChanged;
        MediaPlayer.MediaEnded -= OnMediaEnded;
        
        Task.Run(async () => await MediaPlayer.Close()).Wait();
        MediaPlayer.Dispose();
    }

    #endregion
}
