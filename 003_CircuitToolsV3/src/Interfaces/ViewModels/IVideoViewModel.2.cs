/*
 * Declares the state for coordinating several video players: a player collection with a
 * controlling player and a full-screen one, shared aspect ratio and playback speed, play and stop
 * button images looked up by state, and last-known positions and timings. The exposed
 * System.Timers.Timer raises Elapsed on a thread-pool thread by default.
 */
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;

namespace CircuitToolsV3.Interfaces.ViewModels;
public interface IVideoViewModel
{
    ObservableCollection<IVideoPlayerViewModel> Players { get; set; }

    IVideoPlayerViewModel ControllingPlayer { get; set; }

    IVideoPlayerViewModel FullScreenWindowVideoPlayer { get; set; }

    Visibility AspectGridVisible { get; }

    double AspectRatio { get; set; }

    ObservableCollection<NumberWrapper> AvailablePlaybackSpeeds { get; set; }

    NumberWrapper PlaybackSpeed { get; set; }

    bool IsUpdatingPlayerState { get; set; }

    ImageSource PlayButtonImageSource { get; set; }

    ImageSource StopButtonImageSource { get; set; }

    Dictionary<PlayState, ImageSource> PlayButtonImages { get; }

    Dictionary<StopState, ImageSource> StopButtonImages { get; }

    StopState LastStopState { get; set; }

    /// <summary>
    /// Positions here are decimal, while the timings below are whole milliseconds held as long.
    /// </summary>
    decimal LastPlayedFromPosition { get; set; }

    decimal CurrentStopPosition { get; set; }

    long LastPlayerVmTimeMilliseconds { get; set; }

    long LastVlcPlayerTimeMilliseconds { get; set; }

    long LastVlcPlayerTimestamp { get; set; }

    System.Timers.Timer PlaybackTimer { get; set; }

    bool VideoDisplayTextEnabled { get; set; }

    bool IsPlaying { get; set; }

}
