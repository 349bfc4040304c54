/*
 * Written for this project: the step SetTimeImmediate takes before it seeks, so that a paused
 * player shows the frame it is moved to.
 */
using System;
using System.Threading;
using LibVLCSharp.Shared;

namespace CircuitToolsV3.Implementations.Classes
{
    public partial class VLCMediaPlayer
    {
        /// <summary>
        /// A seek draws a frame only on media that is open. A player whose media is not open (never
        /// played, stopped or at its end) is started and paused as soon as it plays, so the seek
        /// that follows shows its frame while the player stays paused. A playing or paused player
        /// is left as it is (a paused one without video output is retried from MediaPlayer_OnVout).
        /// </summary>
        private void EnsurePausedModePreviewReady()
        {
            if (MediaPlayer is not { } mediaPlayer || mediaPlayer.Media is null)
                return;

            if (_cachedState is not (VLCState.NothingSpecial or VLCState.Stopped or VLCState.Ended))
                return;

            VideoDiagnostics.Log("VLC.Preview", Media?.Key, $"opening paused for a preview, state={_cachedState}");

            // VLC must not be called back from inside its own event, so the pause is queued once
            // the media has started.
            void PauseOnceOpened(object? sender, EventArgs e)
            {
                mediaPlayer.Playing -= PauseOnceOpened;
                ThreadPool.QueueUserWorkItem(_ => mediaPlayer.SetPause(true));
            }

            mediaPlayer.Playing += PauseOnceOpened;
            mediaPlayer.Play();
        }
    }
}
