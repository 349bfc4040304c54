/*
 * Contract for a video player back end. Its commands are async and return Task<bool>. Events
 * report buffering, state changes, the end being reached and restart requests. InitialiseAsync
 * takes the view model, and OnInitialisedAsync takes a full-screen flag that defaults to false.
 */
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Interfaces.ViewModels;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace CircuitToolsV3.Interfaces.Classes;

#region Interface

public interface IMediaPlayer : IDisposable
{
    PlayerState State { get; }
    long Time { get; }
    double Fps { get; }
    bool Muted { get; }
    MediaMetadata Media { get; }
    DateTime LastSeekTime { get; } // Last time user interacted with the player UI.
    TimeSpan AutoUpdateInterval { get; }                                          // How often the video should auto update the frame.
    FrameworkElement Control { get; set; }

    event EventHandler<double> Buffering;
    event EventHandler<PlayerState> StateChanged;
    event EventHandler<EventArgs> EndReached;
    event EventHandler<EventArgs> RestartRequested;

    // Common functions...
    Task InitialiseAsync(IVideoPlayerViewModel iVideoPlayerViewModel);
    Task OnInitialisedAsync(bool isFullScreenVideoPlayer = false);
    Task<bool> PlayAsync();
    Task<bool> PauseAsync();
    Task<bool> StopAsync();
    Task<bool> SetMuteAsync(bool mute);
    Task<bool> SetRateAsync(double rate);
    Task<bool> NextFrameAsync();
    /// <summary>
    /// Each parameter is a key and value tuple, so callers can pass any number of pairs or none.
    /// </summary>
    Task<bool> SetDisplayTextAsync(string text, params (object Key, object Value)[] parameters);
    void SetTime(double timeMilliseconds);
    /// <summary>
    /// Decides on auto-updating from whether this player controls playback, how many players there
    /// are, the session mode, and the time since the last seek and the last auto update.
    /// </summary>
    bool ShouldAutoUpdateFrame(bool isControllingPlayer, int playerCount, SessionMode sessionMode, TimeSpan timeSinceLastSeek, TimeSpan timeSinceLastAutoUpdate);
    Task AutoUpdateFrameAsync(DateTime eventTime);
    Task SetMediaAsync(MediaMetadata media);
}
#endregion
