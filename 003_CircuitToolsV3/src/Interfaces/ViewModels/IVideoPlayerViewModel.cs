/*
 * Sets out what a video player view model exposes: its media player, its playback state and rate,
 * and display text. It also tracks start, end and current times both within one file and across
 * the combined list of media files, using file indexes and per-file start and end times. It is
 * disposable, and Destroy and ManagePlayerStateChangeAsync are its only operations.
 */
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Interfaces.Classes;

using System.Windows.Media;

namespace CircuitToolsV3.Interfaces.ViewModels;

public interface IVideoPlayerViewModel: IDisposable
{
    IMediaPlayer MediaPlayer { get; set; }

    string Key { get; set; }

    /// <summary>
    /// Worked from the combined timeline rather than the per-file times: a combined start of 2000
    /// ms and end of 65000 ms gives a Duration of 63000 ms.
    /// </summary>
    long Duration => CombinedEndTimeMilliseconds - CombinedStartTimeMilliseconds;
    PlayerState State { get; }

    long StartTimeMilliseconds { get; set; }
    long EndTimeMilliseconds { get; set; }
    long CurrentTimeMilliseconds { get; set; }
    long CombinedStartTimeMilliseconds { get; set; }
    long CombinedEndTimeMilliseconds { get; set; }
    long CombinedCurrentTimeMilliseconds { get; set; }
    
    Brush Colour { get; set; }
    int StartFile { get; set; }
    int EndFile { get; set; }
    int CurrentFile { get; set; }
    List<MediaMetadata> MediaFiles { get; set; }

    List<double> AviStartTimesMilliseconds { get; set; }
    List<double> CombinedAviEndTimesMilliseconds { get; set; }
    
    bool IsControllingPlayer { get; set; }
    
    long Id { get; }
    float PlaybackRate { get; set; }
    string DisplayText { get; set; }
    string DisplayName { get; set; }
    bool VideoDisplayTextEnabled { get; set; }
    bool IsBuffering { get; set; }

    bool IsFullScreenPlayer { get; set; }

    bool Destroy();
    Task ManagePlayerStateChangeAsync(PlayerState playerState);
}
