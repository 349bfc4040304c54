/*
 * Defines the contract for the video panel, which coordinates several video players under one
 * controlling player. It holds the play/stop button images chosen from per-state dictionaries, the
 * playback speed choices, and the positions and times used to resume and stop. It also holds a
 * System.Timers.Timer for playback.
 */
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Timers;
using System.Windows;
using System.Windows.Media;

namespace CircuitToolsV3.Interfaces.ViewModels
{
    public interface IVideoViewModel
    {
        ObservableCollection<IVideoPlayerViewModel> Players { get; set; }
        IVideoPlayerViewModel ControllingPlayer { get; set; }
        /// <summary>
        /// A separate player reference is kept for the full-screen window.
        /// </summary>
        IVideoPlayerViewModel FullScreenWindowVideoPlayer { get; set; }
        Visibility AspectGridVisible { get; }
        double AspectRatio { get; set; }
        ObservableCollection<NumberWrapper> AvailablePlaybackSpeeds { get; set; }
        NumberWrapper PlaybackSpeed { get; set; }
        /// <summary>
        /// A flag that shows when player state is being updated.
        /// </summary>
        bool IsUpdatingPlayerState { get; set; }
        ImageSource PlayButtonImageSource { get; set; }
        ImageSource StopButtonImageSource { get; set; }
        /// <summary>
        /// The button images are looked up by PlayState and StopState, so each state needs an
        /// entry, or the lookup throws KeyNotFoundException.
        /// </summary>
        Dictionary<PlayState, ImageSource> PlayButtonImages { get; }
        Dictionary<StopState, ImageSource> StopButtonImages { get; }
        StopState LastStopState { get; set; }
        /// <summary>
        /// Playback positions are decimal, while the last player time is a long count of
        /// milliseconds, so the two must be converted when compared.
        /// </summary>
        decimal LastPlayedFromPosition { get; set; }
        decimal CurrentStopPosition { get; set; }
        long LastPlayerVmTimeMilliseconds { get; set; }
        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so handlers that touch WPF
        /// objects must go through the dispatcher.
        /// </summary>
        System.Timers.Timer PlaybackTimer { get; set; }
        bool VideoDisplayTextEnabled { get; set; }
        bool IsPlaying { get; set; }
    }
}
