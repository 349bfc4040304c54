/*
 * Synced lap video playback. AddPlayer creates one player per lap, and players are later found or
 * removed by lap key. One controlling player is tracked, and the others are synchronised to it or
 * to the reference lap. Positions are given in combined milliseconds that run across a lap's AVI
 * segments, whose start times arrive as aviTimes. The service also receives messenger messages for
 * player state, ideal lap video progress, nudges, tooltips, sync requests and the speed overlay.
 */
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.ViewModels;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;

namespace CircuitToolsV3.Interfaces.Services
{
    /// <summary>
    /// Provides video-related information to the consuming code
    /// </summary>
    public interface IVideoService :
      IInitializeService
    {
        /// <summary>
        /// aviTimes holds each AVI segment's start time in milliseconds, the same shape that
        /// GetAviTimesFromSessionContainingLap returns. The start position is a combined time
        /// across those segments and defaults to 0.
        /// </summary>
        IVideoPlayerViewModel AddPlayer(ILapModel iLapModel, ILapViewModel iLapViewModel, List<double> aviTimes, long newCurrentCombinedTimeMilliseconds = 0);
        /// <summary>
        /// Players are removed by the lap key they were added under; RemoveAllPlayers clears every
        /// one.
        /// </summary>
        void RemovePlayer(string key);
        void RemoveAllPlayers();
        /// <summary>
        /// Takes the WPF element that will host playback, together with the player view model and
        /// lap model it belongs to.
        /// </summary>
        void InstantiateMediaPlayer(IVideoPlayerViewModel iVideoPlayerViewModel, ILapModel iLapModel, FrameworkElement control);
        /// <summary>
        /// Awaitable. The controlling player is chosen by lap key.
        /// </summary>
        Task SetControllingPlayer(string lapKey);
        /// <summary>
        /// Awaitable counterpart to the void Receive method for the same message, for callers that
        /// need to wait until the state change is handled.
        /// </summary>
        Task HandleChangePlayerState(PlayerStateChangeMessage message);
        /// <summary>
        /// The colours come from the selected lap view models passed in.
        /// </summary>
        void ApplyLapColoursToPlayers(List<ILapViewModel> selectedLaps);

        /// <summary>
        /// Entry point for ideal lap video creation.
        /// </summary>
        void CreateIdealLapVideo(int? sourceSessionIndex);

        /// <summary>
        /// Obtains video information infrastructure, throws <see cref="VideoToolsMissingException"/> if tools are missing
        /// </summary>
        IVideoFileInfo GetVideoInfo(string videoPath);

        /// <summary>
        /// Set the aspect ratio of all videos
        /// </summary>
        void SetAspectRatio(double aspectRatio);

        /// <summary>
        /// Remove the session from video playback
        /// </summary>
        void RemoveSession(string sessionKey);

        /// <summary>
        /// Synchronises all video playback with new playback rate
        /// </summary>
        void SetPlaybackRate(float playbackRate);

        /// <summary>
        /// timeInCombinedMilliseconds counts across all AVI segments. aviFileIndex defaults to the
        /// first file (0), and immediate defaults to false.
        /// </summary>
        void SeekPlayer(IVideoPlayerViewModel iVideoPlayerViewModel, long timeInCombinedMilliseconds, int aviFileIndex = 0, bool immediate = false);
        void SynchCompareLapVideosToReferenceLap(string origin = "?");
        /// <summary>
        /// Reads video information per session model.
        /// </summary>
        void ObtainVideoInformation(ISessionModel iSessionModel);
        /// <summary>
        /// isIdeal selects between the expected filename for a normal session video and the one for
        /// an ideal lap video.
        /// </summary>
        string GetExpectedVideoFilename(ISessionModel iSessionModel, bool isIdeal);
        /// <summary>
        /// Returns the player view model currently holding control, the same one
        /// SetControllingPlayer chose.
        /// </summary>
        IVideoPlayerViewModel GetControllingPlayerViewModel();

        /// <summary>
        /// When the controlling player's cursor window no longer covers the old sample time,
        /// selects the first shown, non-ideal player whose window still covers it.
        /// If no ideal player should hold control, forces refresh so the bar dims (all out of region).
        /// </summary>
        /// <returns>The new controlling player, or the old one if unchanged.</returns>
        IVideoPlayerViewModel EnsureControllingPlayerCoversCursor();

        /// <summary>
        /// Looks up a player by the lap key it was added under.
        /// </summary>
        IVideoPlayerViewModel GetVideoPlayerViewModelMatchingKey(string key);
        /// <summary>
        /// Direct-call path for the same action that ToggleSpeedOverlayMessage requests through the
        /// messenger.
        /// </summary>
        void ToggleSpeedOverlay();

        /// <summary>
        /// Returns the playback timer interval in ms. Null or unspecified = use current multiplier.
        /// </summary>
        /// <param name="playerKey">Optional; null = for any timer sync (returns current multiplier).</param>
        double GetPlaybackTimerIntervalMilliseconds(string playerKey);
    }
}
