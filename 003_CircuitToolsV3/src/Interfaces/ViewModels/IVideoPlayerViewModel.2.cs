/*
 * Declares the contract for a video player view model that drives an IMediaPlayer across several
 * media files. It keeps per-file and combined timelines in milliseconds, along with file indexes
 * and playback state.
 */
using System.Collections.Generic;
using System.Windows.Media;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Interfaces.Classes;

namespace CircuitToolsV3.Interfaces.ViewModels
{
    public interface IVideoPlayerViewModel : IDisposable
    {
        IMediaPlayer MediaPlayer { get; set; }
        string Key { get; set; }
        PlayerState State { get; }
        long StartTimeMilliseconds { get; set; }
        long EndTimeMilliseconds { get; set; }
        /// <summary>
        /// Default member over the combined timeline: a start of 5000 and an end of 65000 give
        /// 60000 ms.
        /// </summary>
        long Duration => CombinedEndTimeMilliseconds - CombinedStartTimeMilliseconds;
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
        bool IsBuffering { get; set; }
        bool IsFullScreenPlayer { get; set; }
        bool Destroy();
        Task ManagePlayerStateChangeAsync(PlayerState playerState);
    }
}
