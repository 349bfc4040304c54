/*
 * Drives one LibVLC player for a recorded session video on behalf of the shared base player.
 * Commands such as play, pause, stop, seek and frame-step arrive through the overrides and go to
 * the native player. VLC events come back through the handlers, which refresh the cached state and
 * notify the base class. Background threads read the cached state, time, frame rate and mute flag
 * instead of the native player; handlers and a dispatcher-marshalled refresh write them. After
 * initialisation a stall monitor and a surface-polling loop run on the thread pool, media swaps
 * run as awaited steps released by VLC events, and disposal tears everything down in a fixed
 * order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CircuitToolsV3.Implementations.Classes.MediaPlayers;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.ViewModels;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using LibVLCSharp.Shared;
using Melmevo.Utilities;
using VBoxHdLite.CoreDomain;
using VBoxHdLite.DataAccess;

namespace CircuitToolsV3.Implementations.Classes
{
    public partial class VLCMediaPlayer : BaseMediaPlayer
    {
        /// <summary>
        /// Shared LibVLC instance from the BackgroundLibVLC service; every Media built by
        /// CreateVLCMedia belongs to it, and nothing in this class disposes it.
        /// </summary>
        private readonly LibVLC _libVLC;

        // We need to cache media player state to prevent NullReferenceExceptions on background threads
        // These values are updated on the UI (STA) thread
        private VLCState _cachedState;
        /// <summary>
        /// Position in milliseconds, written by TimeChanged, by the seek methods (set to the
        /// requested target before VLC confirms it) and by the cache refresh; Play() seeks back to
        /// it before resuming from pause.
        /// </summary>
        private long _cachedTime;
        /// <summary>
        /// Stays 0 until VLC reports a frame rate, in which case UpdateTime falls back to 30 fps
        /// for its frame-step arithmetic.
        /// </summary>
        private double _cachedFps;
        private bool _cachedMuted;
        /// <summary>
        /// Only written by the cache refresh and read by its log line.
        /// </summary>
        private Media _cachedMedia;

        // Helper for media change operations
        private TaskCompletionSource _changeMediaTcs;

        // When false, the stall-monitor loop is not started at all.
        private readonly bool _stallDetectionEnabled;

        // Stall detection thresholds
        private static readonly TimeSpan StallMonitorPollInterval = TimeSpan.FromMilliseconds(500);
        /// <summary>
        /// Delay before the first stall check, so the Play then Pause of InitialiseAsync is not
        /// judged.
        /// </summary>
        private static readonly TimeSpan StallMonitorStartupDelay = TimeSpan.FromSeconds(3);
        /// <summary>
        /// A Playing player with no TimeChanged event for longer than this is reported as stalled.
        /// </summary>
        private static readonly TimeSpan TimeChangedSilenceThreshold = TimeSpan.FromSeconds(2);
        /// <summary>
        /// Grace after each Playing event before either stall test runs; with the 500 ms poll the
        /// earliest verdict comes about 2 to 2.5 s after playback starts.
        /// </summary>
        private static readonly TimeSpan VoutAttachGracePeriod = TimeSpan.FromSeconds(2);

        // TimeChanged diagnostic logging is throttled to one sample every 0.5s.
        // The stall detector uses its own _lastTimeChangedAt which is stamped unconditionally.
        private const int TimeChangedLogIntervalMs = 500;

        // Timing state, updated on VLC events. Drives stall detection.
        private DateTime _lastTimeChangedAt = DateTime.MinValue;
        /// <summary>
        /// Set only in MediaPlayer_OnPlaying; while it is MinValue IsPlayerStalled never reports a
        /// stall.
        /// </summary>
        private DateTime _lastBecamePlayingAt = DateTime.MinValue;
        /// <summary>
        /// Reset to MinValue on Playing and Paused so the first TimeChanged after a transition is
        /// always logged.
        /// </summary>
        private DateTime _lastTimeChangedLoggedAt = DateTime.MinValue;
        // Seek that happened while vout was 0; retried in MediaPlayer_OnVout(count > 0).
        private long _pendingVoutRecoverySeek = -1;

        private CancellationTokenSource _stallMonitorCts;
        /// <summary>
        /// Also acts as a started flag: StartStallMonitor returns early while it is non-null, and
        /// only DisposeMediaPlayer clears it, so a monitor that ended after a stall is not
        /// restarted by a second call.
        /// </summary>
        private Task _stallMonitorTask;
        /// <summary>
        /// Cancelled by Play, Pause, Stop and DisposeMediaPlayer.
        /// </summary>
        private CancellationTokenSource _resumeWakeCts;         // Play() resume-wake cancellation
        /// <summary>
        /// Token of the single pending post-seek NextFrame; each paused UpdateTime cancels the
        /// previous one, so only the latest seek steps forward, and Play, Stop and disposal cancel
        /// it too.
        /// </summary>
        private CancellationTokenSource _scrubNextFrameCts;     // scheduled NextFrame after paused UpdateTime
        private CancellationTokenSource _diagnosticsHeartbeatCts;
        private Task _diagnosticsHeartbeatTask;

        // Surface tickle loop
        private CancellationTokenSource _surfaceTickleCts;
        private Task _surfaceTickleTask;

        /// <summary>
        /// The base class's transitional flags win in the order Initialising, AwaitingRestart,
        /// ChangingMedia, and only then is the cached VLC state mapped. Reading _cachedState rather
        /// than MediaPlayer.State keeps this getter usable from background threads; during a swap
        /// it reports ChangingMedia even if VLC is already Playing.
        /// </summary>
        public override PlayerState State
        {
            get
            {
                // If Initialising, send updates accordingly
                if (Initialising)
                    return PlayerState.Initialising;

                // If awaiting post-seek Pause->Play restart, send that to UI
                if (AwaitingRestart)
                    return PlayerState.AwaitingRestart;

                if (ChangingMedia)
                    return PlayerState.ChangingMedia;

                // Otherwise send actual media player state
                if (MediaPlayer == null) return PlayerState.Undefined;
                try
                {
                    // Any other VLC state, such as Opening, Buffering, NothingSpecial or Error,
                    // maps to Undefined.
                    switch (_cachedState)
                    {
                        case VLCState.Playing: return PlayerState.Playing;
                        case VLCState.Paused: return PlayerState.Paused;
                        case VLCState.Stopped: return PlayerState.Stopped;
                        case VLCState.Ended: return PlayerState.Ended;
                        default: return PlayerState.Undefined;
                    }
                }
                catch (Exception ex)
                {
                    RLLogger.GetLogger().LogException(ex);
                    return PlayerState.Undefined;
                }
            }
        }

        /// <summary>
        /// Reads the native player directly, unlike Time, which returns the last cached position.
        /// </summary>
        public override long ActualTime
        {
            get => MediaPlayer.Time;
        }

        public override long Time
        {
            get => _cachedTime;
        }

        public override double Fps
        {
            get => _cachedFps;
        }

        public override bool Muted
        {
            get => _cachedMuted;
        }

        /// <summary>
        /// Auto-update period handed to the base class: 50 ms.
        /// </summary>
        public override TimeSpan AutoUpdateInterval
        {
            get => TimeSpan.FromMilliseconds(50);
        }

        /// <summary>
        /// The toolkit generates the public MediaPlayer property around this field; the constructor
        /// assigns the field directly, the rest of the class goes through the property.
        /// </summary>
        [ObservableProperty]
        public MediaPlayer _mediaPlayer;

        /// <summary>
        /// Marquee option values applied by the constructor, passed to VLC's marquee options
        /// unchanged.
        /// </summary>
        private const int MarqueePositionBottomRight = 10;
        private const int MarqueeFontSize = 120;
        private const int MarqueeColour = 16755021;

        // Constructor
        public VLCMediaPlayer(MediaMetadata media,
            bool showLapName,
            string displayText,
            IGeneralSettingsModel iGeneralSettingsModel,
            bool showSpeedOverlay)
        {
            // Read once; changing the setting later does not start or stop the stall monitor for
            // this player.
            _stallDetectionEnabled = iGeneralSettingsModel.UseVideoFrameRecovery;
            _libVLC = IServiceHelper.GetService<BackgroundLibVLC>().Instance;

            // LibVLC retains the media for the player, so the local Media can be disposed once the
            // player is built; UpdateMedia uses the same pattern.
            using (Media newMedia = CreateVLCMedia(_libVLC, media))
            {
                _mediaPlayer = new MediaPlayer(newMedia)
                {
                    // Default to silenced
                    Mute = true
                };
            }

            // Base-class metadata (path, key, storage type), distinct from the VLC Media given to
            // the player.
            Media = media;
            // Audio goes through DirectSound; the player starts muted, so nothing is heard until
            // SetMute(false).
            MediaPlayer.SetAudioOutput("directsound");

            // The overlay is enabled when either the lap name or the speed overlay is requested;
            // its text is whatever displayText holds.
            var showMarquee = showLapName || showSpeedOverlay;

            // Set display information
            SetDisplayText(displayText,
                (VideoMarqueeOption.Enable, showMarquee ? 1 : 0),
                (VideoMarqueeOption.Position, MarqueePositionBottomRight),
                (VideoMarqueeOption.Size, MarqueeFontSize),
                (VideoMarqueeOption.Color, MarqueeColour));

            // Seeds the caches before any handler is attached; called off the UI thread it only
            // queues the refresh, so the caches can briefly keep their defaults.
            UpdateCachedMediaPlayerInfoSafe();
            // Each handler attached here is detached individually in DisposeMediaPlayer; a new
            // handler needs a matching removal there.
            MediaPlayer.TimeChanged += MediaPlayer_TimeChanged;
            MediaPlayer.Buffering += MediaPlayer_Buffering;
            MediaPlayer.Playing += MediaPlayer_OnPlaying;
            MediaPlayer.Paused += MediaPlayer_OnPaused;
            MediaPlayer.Stopped += MediaPlayer_OnStopped;
            MediaPlayer.MediaChanged += MediaPlayer_MediaChanged;
            MediaPlayer.EndReached += MediaPlayer_EndReached;
            MediaPlayer.Vout += MediaPlayer_OnVout;
        }

        // Create the VLC media from the media metadata
        private static Media CreateVLCMedia(LibVLC libVLC, MediaMetadata media)
        {
            // The caller owns the returned Media and disposes it once the player holds it.
            var vlcMedia = new Media(libVLC, media.Path);
            // Turns off VLC's fast seeking, so seeks aim for the requested time rather than a
            // nearby keyframe.
            vlcMedia.AddOption(":input-fast-seek=false");

            // Network and external storage get a 3000 ms input cache; local files and any other
            // storage type keep VLC's default.
            switch (media.StorageType)
            {
                case MediaMetadata.MediaStorageType.Network:
                    vlcMedia.AddOption(":network-caching=3000");
                    break;
                case MediaMetadata.MediaStorageType.External:
                    vlcMedia.AddOption(":file-caching=3000");
                    break;
            }

            return vlcMedia;
        }

        /// <summary>
        /// Play then Pause leaves the player Paused with a decoded frame, the state UpdateTime's
        /// frame-step path expects.
        /// </summary>
        public override async Task InitialiseAsync(IVideoPlayerViewModel iVideoPlayerViewModel)
        {
            await PlayAsync();
            // Start and briefly pause video so first frame shows
            await PauseAsync();
        }

        /// <summary>
        /// The loops start only after base initialisation completes; both start methods skip the
        /// placeholder video and ignore repeat calls while their task field is set.
        /// </summary>
        public override async Task OnInitialisedAsync(bool isFullScreenVideoPlayer = false)
        {
            await base.OnInitialisedAsync(isFullScreenVideoPlayer);
            StartStallMonitor();
            WatchForUnexpectedPause();
            StartSurfaceTickle();
        }

        // Starts the stall monitor unless it is disabled or the placeholder video is loaded.
        private void StartStallMonitor()
        {
            // Returns early when frame recovery is off, the placeholder video is loaded or a
            // monitor already exists; the token is read inside the lambda so disposal can cancel
            // that same source.
            if (!_stallDetectionEnabled) return;
            if (string.Equals(Media.Path, AppPaths.PlaceholderVideoPath)) return;
            if (_stallMonitorTask != null) return;
            _stallMonitorCts = new CancellationTokenSource();
            _stallMonitorTask = Task.Run(() => StallMonitorLoopAsync(_stallMonitorCts.Token));
        }

        private void WatchForUnexpectedPause()
        {
            _ = VideoDiagnostics.Enabled;
        }

        /// <summary>
        /// Polls every 500 ms after a 3 s startup delay and ends at the first stall, so one stall
        /// raises exactly one notification.
        /// </summary>
        private async Task StallMonitorLoopAsync(CancellationToken ct)
        {
            // Startup grace: give the normal Play + Pause init path
            // a few seconds to settle.
            try { await Task.Delay(StallMonitorStartupDelay, ct); }
            catch (OperationCanceledException) { return; }

            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // A failing check is logged and polling continues; only cancellation or a
                    // stall ends the loop.
                    bool isStalled = await IsPlayerStalled();

                    if (isStalled)
                    {
                        Restart();
                        return;
                    }
                }
                catch (Exception ex)
                {
                    SetDisplayText("STALL_MONITOR_ERROR", ex.Message);
                }

                // Wait before next check, or stop monitoring
                try { await Task.Delay(StallMonitorPollInterval, ct); }
                catch (OperationCanceledException) { break; }
            }
        }

        // "Stalled" means playing with no video output attached (VoutCount==0)
        // or playing while TimeChanged has gone quiet.
        private async Task<bool> IsPlayerStalled()
        {
            // Only a Playing player can be stalled; Paused, Stopped, Ended or disposed players are
            // never reported.
            if (IsDisposed || _cachedState != VLCState.Playing)
                return false;

            // Give Play + initial TimeChanged a moment to land before
            // judging.
            DateTime now = DateTime.Now;
            // Example: Playing at 10:00:00.0 and polled at 10:00:01.5 gives 1.5 s, under the 2 s
            // grace, so no verdict; at 10:00:02.5 the checks below run.
            if (_lastBecamePlayingAt == DateTime.MinValue ||
                now - _lastBecamePlayingAt < VoutAttachGracePeriod)
                return false;

            // Surface attach test, read on the UI thread.
            Dispatcher appDispatcher = Application.Current?.Dispatcher;
            // Without an application dispatcher VoutCount is not read, and the player counts as
            // not stalled.
            if (appDispatcher == null)
                return false;

            // VoutCount is not cached, so it is read through the dispatcher; a missing player
            // counts as zero outputs and so as stalled.
            uint vout = await appDispatcher.InvokeAsync(() => MediaPlayer?.VoutCount ?? 0);
            if (vout == 0)
            {
                VideoDiagnostics.Log("VLC.Stall", Media?.Key, $"verdict: VoutCount=0 during Playing -> restart");
                SetDisplayText("STALL", "Playing but VoutCount=0; render surface detached, requesting restart");
                return true;
            }

            // Video is playing but TimeChanged has gone quiet.
            TimeSpan silence = now - _lastTimeChangedAt;
            // Silence counts from the last TimeChanged, which OnPlaying resets to the moment
            // playback began. Example: last event at 12.0 s and check at 14.5 s gives 2500 ms,
            // over the 2000 ms threshold, so a restart is requested.
            if (_lastTimeChangedAt != DateTime.MinValue && silence > TimeChangedSilenceThreshold)
            {
                VideoDiagnostics.Log("VLC.Stall",
                    Media?.Key,
                    $"verdict: no TimeChanged in {silence.TotalMilliseconds:F0}ms during Playing -> restart");
                SetDisplayText("STALL", $"Playing but no TimeChanged in {silence.TotalMilliseconds:F0}ms, requesting restart");
                return true;
            }

            // Playing, VoutCount>0 and TimeChanged recently observed.
            return false;
        }

        /// <summary>
        /// Base checks must pass first. A pending media change always allows an update; otherwise
        /// updates happen only within 1 s of the last seek and once enough time has passed since
        /// the last auto-update.
        /// </summary>
        public override bool ShouldAutoUpdateFrame(bool isControllingPlayer,
            int playerCount,
            SessionMode sessionMode,
            TimeSpan timeSinceLastSeek,
            TimeSpan timeSinceLastAutoUpdate)
        {
            if (!base.ShouldAutoUpdateFrame(isControllingPlayer, playerCount, sessionMode, timeSinceLastSeek, timeSinceLastAutoUpdate))
                return false;

            if (PendingMediaChange != null)
                return true;

            if (timeSinceLastSeek > TimeSpan.FromSeconds(1))
                return false;

            int thresholdMs;
            if (isControllingPlayer)
            {
                // Controlling player: 50 ms for local files, 100 ms for network, external or
                // unknown storage.
                thresholdMs = Media?.StorageType == MediaMetadata.MediaStorageType.Local ? 50 : 100;
            }
            else
            {
                // Slow down secondary players as more of them are shown
                int extraPlayers = Math.Max(0, playerCount - 2);
                // Secondary players start at 100 ms (local) or 200 ms and add 50 ms per player
                // beyond two, capped at 1000 ms. Example: five players on network storage give 200
                // + 3 × 50 = 350 ms, and 20 players give 1100, capped to 1000.
                int baseMs = Media?.StorageType == MediaMetadata.MediaStorageType.Local ? 100 : 200;
                thresholdMs = Math.Min(baseMs + extraPlayers * 50, 1000);
            }

            // Strictly greater: an update exactly at the threshold is refused.
            return timeSinceLastAutoUpdate.TotalMilliseconds > thresholdMs;
        }

        // Periodically logs the current state of the player
        // (cachedState / actual time / vout / time since last TimeChanged).
        // Cancelled in DisposeMediaPlayer.
        private async Task DiagnosticsHeartbeatLoopAsync(CancellationToken ct)
        {
            // Samples the player; marshalled onto the UI thread when a dispatcher is available.
            (long actualTime, double position, double fps, uint vout) SampleDiagnostics()
            {
                try
                {
                    // Each read falls back on its own when the player is null: -1 time, NaN
                    // position, 0 fps and 0 outputs; an exception from any read returns all four
                    // fallbacks.
                    return (
                        MediaPlayer?.Time ?? -1L,
                        MediaPlayer?.Position ?? double.NaN,
                        MediaPlayer?.Fps ?? 0,
                        MediaPlayer?.VoutCount ?? 0
                    );
                }
                catch
                {
                    return (-1L, double.NaN, 0, 0u);
                }
            }

            long previousTime = -1;
            DateTime previousBeat = DateTime.MinValue;
            // Captured once; without a dispatcher each sample is taken on this background thread.
            Dispatcher appDispatcher = Application.Current?.Dispatcher;

            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(DiagnosticsHeartbeatInterval, ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                // A skipped beat still waits a full interval and leaves the baselines untouched,
                // so the next logged Δt and beatGap span the skipped beats.
                if (IsDisposed || MediaPlayer == null || !VideoDiagnostics.Enabled)
                    continue;

                try
                {
                    var sample = appDispatcher == null
                        ? SampleDiagnostics()
                        : await appDispatcher.InvokeAsync(SampleDiagnostics);

                    // On the first logged beat both beatGap and Δt are 0. Later, at normal rate, a
                    // beatGap of 500 ms with Δt near 500 ms shows the clock advancing, while Δt of
                    // 0 shows it frozen.
                    DateTime now = DateTime.Now;
                    // beatGap is the actual time between successive heartbeats.
                    long beatGap = previousBeat == DateTime.MinValue
                        ? 0
                        : (long)(now - previousBeat).TotalMilliseconds;
                    long deltaTime = previousTime < 0 ? 0 : sample.actualTime - previousTime;
                    // -1 until the first TimeChanged event has been seen.
                    long sinceTimeChgMs = _lastTimeChangedAt == DateTime.MinValue
                        ? -1
                        : (long)(now - _lastTimeChangedAt).TotalMilliseconds;

                    VideoDiagnostics.Log("VLC.Heartbeat",
                        Media?.Key,
                        $"state={State} " +
                        $"cachedState={_cachedState} " +
                        $"time={sample.actualTime}ms " +
                        $"Δt={deltaTime}ms " +
                        $"beatGap={beatGap}ms " +
                        $"pos={sample.position:F4} " +
                        $"fps={sample.fps:F2} " +
                        $"vout={sample.vout} " +
                        $"sinceTimeChg={sinceTimeChgMs}ms");

                    // Baselines move only after a successful log, so a failed sample does not
                    // shift the next Δt.
                    previousTime = sample.actualTime;
                    previousBeat = now;
                }
                catch (Exception ex)
                {
                    VideoDiagnostics.Log("VLC.Heartbeat",
                        Media?.Key,
                        $"error: {ex.GetType().Name}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Both loops delay before their first iteration, so their first action comes one period
        /// after start.
        /// </summary>
        private static readonly TimeSpan DiagnosticsHeartbeatInterval = TimeSpan.FromMilliseconds(500);
        private static readonly TimeSpan SurfaceTickleInterval = TimeSpan.FromSeconds(1);

        private void StartSurfaceTickle()
        {
            // Skips the placeholder video and runs once, like the stall monitor, but does not
            // depend on the frame-recovery setting.
            if (string.Equals(Media.Path, AppPaths.PlaceholderVideoPath)) return;
            if (_surfaceTickleTask != null) return;
            _surfaceTickleCts = new CancellationTokenSource();
            _surfaceTickleTask = Task.Run(() => SurfaceTickleLoopAsync(_surfaceTickleCts.Token));
        }

        private async Task SurfaceTickleLoopAsync(CancellationToken ct)
        {
            Dispatcher uiDispatcher = Application.Current?.Dispatcher;
            // Without an application dispatcher the loop ends immediately.
            if (uiDispatcher == null) return;

            while (!ct.IsCancellationRequested)
            {
                try { await Task.Delay(SurfaceTickleInterval, ct); }
                catch (OperationCanceledException) { break; }

                if (IsDisposed || MediaPlayer == null) continue;
                // Only Playing or Paused players are polled; stopped, ended and other states are
                // skipped until they change.
                if (_cachedState != VLCState.Playing && _cachedState != VLCState.Paused) continue;

                // Read VoutCount on the UI thread; the result is ignored.
                try { await uiDispatcher.InvokeAsync(() => MediaPlayer?.VoutCount ?? 0); } catch { }
            }
        }

        protected override void Play()
        {
            VideoDiagnostics.Log("VLC.Cmd", Media?.Key,
                $"Play() entry state={State} cachedState={_cachedState} time={SafeTime()}ms vout={GetVoutCount()}");
            // Cancelling first stops a scheduled post-seek NextFrame from firing after playback
            // resumes.
            _resumeWakeCts?.Cancel();
            _scrubNextFrameCts?.Cancel();

            // From Ended VLC is not told to play; the Playing handler is called directly to update
            // caches and notify listeners.
            if (State == PlayerState.Ended)
            {
                // If end has been reached we need to manually change state
                MediaPlayer_OnPlaying(MediaPlayer, EventArgs.Empty);
            }
            else
            {
                VLCState actual;
                // The live VLC state is preferred; if reading it throws, the cached state decides.
                try { actual = MediaPlayer.State; } catch { actual = _cachedState; }

                // Re-apply the cached position before resuming from pause
                if (actual == VLCState.Paused && _cachedTime >= 0)
                {
                    // UpdateTime caches the final target while VLC may still sit at the
                    // one-frame-early pre-seek. Example: a paused seek to 5000 ms at 25 fps leaves
                    // VLC at 4960 ms until NextFrame lands, and Play re-seeks to 5000 first.
                    try
                    {
                        MediaPlayer.Time = _cachedTime;
                        VideoDiagnostics.Log("VLC.Cmd", Media?.Key,
                            $"Play() pre-resume SetTime={_cachedTime}ms");
                    }
                    catch (Exception ex)
                    {
                        VideoDiagnostics.Log("VLC.Cmd", Media?.Key,
                            "Play() pre-resume SetTime error: " + ex.Message);
                    }
                }

                MediaPlayer.Play();
            }
        }

        /// <summary>
        /// Unlike Play and Stop it leaves a pending post-seek NextFrame alone, so a paused scrub
        /// still finishes its frame step.
        /// </summary>
        protected override void Pause()
        {
            VideoDiagnostics.Log("VLC.Cmd", Media?.Key,
                $"Pause() entry state={State} cachedState={_cachedState} time={SafeTime()}ms vout={GetVoutCount()}");
            _resumeWakeCts?.Cancel();

            if (State == PlayerState.Ended)
            {
                // If end has been reached we need to manually change state
                MediaPlayer_OnPaused(MediaPlayer, EventArgs.Empty);
            }
            else
            {
                // Don't pause a player that is already paused.
                VLCState actual;
                try { actual = MediaPlayer.State; } catch { actual = _cachedState; }

                // VLC's pause toggles, so calling it on an already paused player would resume
                // playback; this branch avoids that and still runs the Paused handler unless a
                // media change is in progress.
                if (actual == VLCState.Paused)
                {
                    VideoDiagnostics.Log("VLC.Cmd", Media?.Key,
                        $"Pause() no-op: already Paused (actual={actual} cached={_cachedState})");
                    // Still run the post-pause side effects.
                    if (!ChangingMedia)
                        MediaPlayer_OnPaused(MediaPlayer, EventArgs.Empty);
                    return;
                }

                MediaPlayer.Pause();
            }
        }

        private long SafeTime()
        {
            try { return _cachedTime; } catch { return -1; }
        }

        protected override void Stop()
        {
            _resumeWakeCts?.Cancel();
            _scrubNextFrameCts?.Cancel();

            // From Ended VLC is not stopped; the Stopped handler is called directly instead.
            if (State == PlayerState.Ended)
            {
                // If end has been reached we need to manually change state
                MediaPlayer_OnStopped(MediaPlayer, EventArgs.Empty);
            }
            else
            {
                MediaPlayer.Stop();
            }
        }

        protected override void SetMute(bool mute)
        {
            MediaPlayer.Mute = mute;
        }

        /// <summary>
        /// The rate is applied while paused, and playback resumes only if it was playing; a paused
        /// or stopped player just takes the new rate.
        /// </summary>
        protected override void SetRate(double rate)
        {
            bool wasPlaying = State == PlayerState.Playing;
            if (wasPlaying)
                Pause();

            MediaPlayer.SetRate((float)rate);

            if (wasPlaying)
                Play();
        }

        protected override void NextFrame()
        {
            MediaPlayer.NextFrame();
        }

        /// <summary>
        /// Swaps the media in three awaited steps, each released early by a VLC event through
        /// _changeMediaTcs or after 500 ms: set the media, start playback, then pause again unless
        /// the player was playing before.
        /// </summary>
        protected override async Task UpdateMedia(MediaMetadata media)
        {
            if (media == null) return;

            // Ended counts as playing unless the wrapper reports Paused, so a clip that played to
            // its end keeps playing on the new media.
            bool wasPlaying = MediaPlayer.State == VLCState.Playing || (MediaPlayer.State == VLCState.Ended && State != PlayerState.Paused);

            // Runs one media change step and waits briefly for VLC to acknowledge it
            async Task RunMediaChangeStepAsync(Action action)
            {
                // Ensure we don't hang out waiting for old events
                _changeMediaTcs = new TaskCompletionSource();
                // A fresh source is created before the action, so an event left over from the
                // previous step cannot release this one.
                action();

                // Re-read after the action because handlers may complete it or the last step may
                // finish it; the wait borrows TimeChangedLogIntervalMs, so each step waits at most
                // 500 ms.
                TaskCompletionSource tcs = _changeMediaTcs;
                if (tcs != null)
                    await Task.WhenAny(tcs.Task, Task.Delay(TimeChangedLogIntervalMs));
            }

            // Swap in the new media
            await RunMediaChangeStepAsync(() =>
            {
                // Disposed right after assignment, relying on the player keeping its own
                // reference, as in the constructor.
                using (Media media1 = CreateVLCMedia(_libVLC, media))
                {
                    MediaPlayer.Media = media1;
                    Media = media;
                }
            });

            // Lets VLC see the swap
            await RunMediaChangeStepAsync(() => MediaPlayer.Play());

            // If user has changed state we need to pause as soon as it opens and parses
            await RunMediaChangeStepAsync(() =>
            {
                // A player that was not playing is paused once the new media opens; otherwise the
                // source is completed at once so this step does not sit out the full 500 ms.
                if (!wasPlaying)
                    Pause();
                else
                    _changeMediaTcs?.TrySetResult();
            });

            // Cleared so MediaChanged, Playing or Paused events after the swap have nothing to
            // complete.
            _changeMediaTcs = null;

            OnCompleteCommand(CommandType.MediaChanged, true);
        }

        /// <summary>
        /// Seeks straight to the target with no frame-step; negatives clamp to 0 and fractions
        /// truncate, so -20.7 becomes 0 and 1234.9 becomes 1234.
        /// </summary>
        public override void SetTimeImmediate(double timeMilliseconds)
        {
            if (MediaPlayer is not { } mp) return;

            long target = (long)Math.Max(0, timeMilliseconds);

            try
            {
                // The cache is updated only after the seek assignment succeeds, so a throwing seek
                // leaves Time unchanged and only logs.
                EnsurePausedModePreviewReady();
                MediaPlayer.Time = target;
                _cachedTime = target;

                VideoDiagnostics.Log(
                    "VLC.UpdateTime",
                    Media?.Key,
                    $"SetTimeImmediate Time={target}ms");

                OnCompleteCommand(CommandType.Seek, true);
            }
            catch (Exception ex)
            {
                VideoDiagnostics.Log(
                    "VLC.UpdateTime",
                    Media?.Key,
                    "SetTimeImmediate error: " + ex.Message);
            }
        }

        /// <summary>
        /// Paused with a surface attached, it seeks one frame early and schedules a NextFrame so
        /// the exact target frame is decoded and shown; otherwise it sets the time directly. On
        /// either path a seek that leaves no video output is parked in _pendingVoutRecoverySeek for
        /// MediaPlayer_OnVout to retry.
        /// </summary>
        protected override void UpdateTime(TimeSpan time)
        {
            long targetMs = (long)time.TotalMilliseconds;
            uint voutBefore = GetVoutCount();

            bool isOnUiThread =
                Application.Current?.Dispatcher?.CheckAccess() == true;

            // While paused with a surface attached: seek one frame before the
            // target, then step forward with NextFrame.
            if (_cachedState == VLCState.Paused && voutBefore != 0)
            {
                // Example: 25 fps gives frameMs 40, so a 1000 ms target seeks to 960 ms and
                // NextFrame steps forward from there; an unknown fps uses 30, giving 33 ms, and
                // targets under one frame clamp the pre-seek to 0.
                double fps = _cachedFps > 0 ? _cachedFps : 30;
                long frameMs = (long)Math.Round(1000.0 / fps);
                long preTarget = Math.Max(0, targetMs - frameMs);

                long tBeforePreSet;
                try { tBeforePreSet = MediaPlayer.Time; }
                catch { tBeforePreSet = -1; }

                MediaPlayer.Time = preTarget;

                long tAfterPreSet;
                try { tAfterPreSet = MediaPlayer.Time; }
                catch { tAfterPreSet = -1; }

                // The cache holds the final target, not the pre-target, so Time and a later Play
                // refer to the position that was asked for.
                _cachedTime = targetMs;
                OnCompleteCommand(CommandType.Seek, true);

                uint voutAfterSet = GetVoutCount();

                VideoDiagnostics.Log("VLC.UpdateTime", Media?.Key,
                    $"paused frame-step preTarget={preTarget}ms target={targetMs}ms frameMs={frameMs} fps={fps:F2} onUi={isOnUiThread} voutBefore={voutBefore} voutAfter={voutAfterSet} tBeforeSet={tBeforePreSet}ms tAfterSet={tAfterPreSet}ms");

                // No frame step is scheduled here; the retry in MediaPlayer_OnVout sets the full
                // target directly.
                if (voutAfterSet == 0)
                {
                    // Vout torn down; MediaPlayer_OnVout(count > 0) retries the seek.
                    _pendingVoutRecoverySeek = targetMs;
                    return;
                }

                // Step forward once the seek has landed (PositionChanged)
                // or after a short timeout.
                _pendingVoutRecoverySeek = -1;
                // Cancelling the previous token makes an older scheduled step log a skip, so rapid
                // scrubbing ends with one NextFrame for the latest target.
                _scrubNextFrameCts?.Cancel();
                var nextFrameCts = new CancellationTokenSource();
                _scrubNextFrameCts = nextFrameCts;
                var ct = nextFrameCts.Token;

                // RunContinuationsAsynchronously keeps the waiting task from continuing inline on
                // the VLC event thread that raises PositionChanged.
                var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

                // Held in a local so the same delegate can be detached after the wait, however the
                // wait ends.
                EventHandler<MediaPlayerPositionChangedEventArgs> oneShot = null;
                oneShot = (_, _) => tcs.TrySetResult(true);
                MediaPlayer.PositionChanged += oneShot;

                _ = Task.Run(async () =>
                {
                    var waitWatch = Stopwatch.StartNew();
                    string triggeredBy = "-";

                    try
                    {
                        // Completes on the first PositionChanged after the pre-seek or after 200
                        // ms; WhenAny also completes on a cancelled delay, and the check below
                        // catches that case.
                        var first = await Task.WhenAny(
                            tcs.Task,
                            Task.Delay(TimeSpan.FromMilliseconds(200), ct)).ConfigureAwait(false);

                        triggeredBy = ReferenceEquals(first, tcs.Task) ? "PositionChanged" : "timeout";
                    }
                    catch (OperationCanceledException)
                    {
                        try
                        {
                            MediaPlayer.PositionChanged -= oneShot;
                        }
                        catch { }
                        return;
                    }
                    finally
                    {
                        try
                        {
                            MediaPlayer.PositionChanged -= oneShot;
                        }
                        catch { }
                    }

                    try
                    {
                        // Re-checked after the wait: a newer seek, Play or Stop, or a state change
                        // away from Paused means this step no longer applies.
                        if (ct.IsCancellationRequested ||
                            _cachedState != VLCState.Paused)
                        {
                            VideoDiagnostics.Log("VLC.UpdateTime", Media?.Key,
                                $"scheduled NextFrame skip: cancelled={ct.IsCancellationRequested} state={_cachedState} triggeredBy={triggeredBy} waitMs={waitWatch.ElapsedMilliseconds}");
                            return;
                        }

                        long tNow;
                        try { tNow = MediaPlayer.Time; }
                        catch { tNow = -1; }

                        VideoDiagnostics.Log("VLC.UpdateTime", Media?.Key,
                            $"scheduled NextFrame fire triggeredBy={triggeredBy} waitMs={waitWatch.ElapsedMilliseconds} tBeforeNext={tNow}ms");

                        Stopwatch nfWatch = Stopwatch.StartNew();
                        // Receives the same cancellation and Paused conditions, so the frame step
                        // can be abandoned if either changes while it runs.
                        await NextFrameAsync(
                                () => !ct.IsCancellationRequested &&
                                      _cachedState == VLCState.Paused)
                            .ConfigureAwait(false);

                        long tAfterNext;
                        try { tAfterNext = MediaPlayer.Time; }
                        catch { tAfterNext = -1; }

                        VideoDiagnostics.Log("VLC.UpdateTime", Media?.Key,
                            $"scheduled NextFrame complete in {nfWatch.ElapsedMilliseconds}ms tAfterNext={tAfterNext}ms");
                    }
                    catch (OperationCanceledException)
                    {
                        // normal "new seek moved the player before NextFrame fired"
                    }
                    catch (Exception ex)
                    {
                        VideoDiagnostics.Log("VLC.UpdateTime", Media?.Key,
                            "NextFrame error: " + ex.Message);
                    }
                });

                return;
            }

            // Playing, stopped, or paused with no surface: the time is set directly and no frame
            // step is scheduled.
            MediaPlayer.Time = targetMs;
            _cachedTime = targetMs;
            OnCompleteCommand(CommandType.Seek, true);

            uint voutAfterSimple = GetVoutCount();
            VideoDiagnostics.Log("VLC.UpdateTime", Media?.Key,
                $"set Time={targetMs}ms onUi={isOnUiThread} voutBefore={voutBefore} voutAfter={voutAfterSimple}");

            if (voutAfterSimple == 0)
            {
                _pendingVoutRecoverySeek = targetMs;
                return;
            }

            // A seek that lands with a surface drops any earlier parked target, so an older seek
            // cannot be replayed later.
            _pendingVoutRecoverySeek = -1;
        }

        /// <summary>
        /// Each pair's first item must name a VideoMarqueeOption through ToString (the enum value
        /// or its name), and its second must parse as an int. Pairs that fail either test, or name
        /// another option, are skipped silently, and the text is set after all options.
        /// </summary>
        protected override void SetDisplayText(string text, params (object, object)[] parameters)
        {
            // Returns without effect after disposal or when there is no player.
            if (IsDisposed || MediaPlayer == null) return;

            try
            {
                // Format setting parameter(s) correctly
                foreach (var parameter in parameters)
                {
                    if (Enum.TryParse(parameter.Item1.ToString(), out VideoMarqueeOption marqueeCommand))
                    {
                        if (marqueeCommand == VideoMarqueeOption.Enable && int.TryParse(parameter.Item2.ToString(), out var enable))
                        {
                            MediaPlayer.SetMarqueeInt(VideoMarqueeOption.Enable, enable);
                        }
                        else if (marqueeCommand == VideoMarqueeOption.Position && int.TryParse(parameter.Item2.ToString(), out var position))
                        {
                            MediaPlayer.SetMarqueeInt(VideoMarqueeOption.Position, position);
                        }
                        else if (marqueeCommand == VideoMarqueeOption.Color && int.TryParse(parameter.Item2.ToString(), out var colour))
                        {
                            MediaPlayer.SetMarqueeInt(VideoMarqueeOption.Color, colour);
                        }
                        else if (marqueeCommand == VideoMarqueeOption.Size && int.TryParse(parameter.Item2.ToString(), out var size))
                        {
                            MediaPlayer.SetMarqueeInt(VideoMarqueeOption.Size, size);
                        }
                    }
                }

                // Set the text after the options
                MediaPlayer.SetMarqueeString(VideoMarqueeOption.Text, text);
            }
            catch (Exception ex)
            {
                RLLogger.GetLogger().LogException(ex);
            }
        }

        #region Event Handlers
        /// <summary>
        /// Copies live VLC values into the caches, or resets them to neutral defaults when there is
        /// no player or it is disposed. Fields are assigned one by one, so a read that throws
        /// leaves earlier fields fresh and later ones stale; the finally logs whatever the caches
        /// hold.
        /// </summary>
        private void UpdateCachedMediaPlayerInfo()
        {
            if (MediaPlayer == null || IsDisposed)
            {
                _cachedState = VLCState.NothingSpecial;
                _cachedTime = 0;
                _cachedFps = 0;
                _cachedMuted = false;
                _cachedMedia = null;
                return;
            }

            try
            {
                // Update cached values safely on the UI thread
                _cachedState = MediaPlayer.State;
                _cachedTime = MediaPlayer.Time;
                _cachedFps = MediaPlayer.Fps;
                _cachedMuted = MediaPlayer.Mute;
                _cachedMedia = MediaPlayer.Media;
            }
            catch (AccessViolationException ex)
            {
                SetDisplayText("ERROR", ex.ToString());
            }
            catch (Exception ex)
            {
                RLLogger.GetLogger().LogException(ex);
            }
            finally
            {
                SetDisplayText("CACHE UPDATE", $"State: {_cachedState} | Time: {_cachedTime} | FPS: {_cachedFps} | Muted: {_cachedMuted} | Media: {_cachedMedia?.Mrl ?? "N/A"}");
            }
        }

        // Helper method to ensure UI thread execution
        private void UpdateCachedMediaPlayerInfoSafe()
        {
            // On the UI thread the refresh runs now; elsewhere it is queued and this returns at
            // once, so the caches may not be fresh right after the call.
            if (Application.Current.Dispatcher.CheckAccess())
            {
                UpdateCachedMediaPlayerInfo();
            }
            else
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(UpdateCachedMediaPlayerInfo));
            }
        }

        /// <summary>
        /// Stamps _lastTimeChangedAt on every event outside a media change for the stall monitor,
        /// logs at most one line per 500 ms and updates the cached time.
        /// </summary>
        private void MediaPlayer_TimeChanged(object sender, MediaPlayerTimeChangedEventArgs e)
        {
            // Ignore time changes during a media change
            if (ChangingMedia)
                return;

            // Update internal state and UI
            DateTime now = DateTime.Now;
            _lastTimeChangedAt = now;
            // Example: events 0, 200, 450 and 520 ms after the first write only the first and
            // last, since 520 is the first gap of at least 500 ms.
            if (VideoDiagnostics.Enabled
                && (_lastTimeChangedLoggedAt == DateTime.MinValue
                    || (now - _lastTimeChangedLoggedAt).TotalMilliseconds >= TimeChangedLogIntervalMs))
            {
                _lastTimeChangedLoggedAt = now;
                VideoDiagnostics.Log(
                    "VLC.TimeChg",
                    Media?.Key,
                    $"t={e.Time}ms cachedState={_cachedState} vout={GetVoutCount()}");
            }

            _cachedTime = e.Time;

            // During initialisation or playback only the cache is updated; otherwise each time
            // change is reported as a Seek so the shown frame refreshes.
            if (Initialising || State == PlayerState.Playing) return;

            OnCompleteCommand(CommandType.Seek, true);
        }

        private void MediaPlayer_Buffering(object sender, MediaPlayerBufferingEventArgs e)
        {
            OnBuffering(e.Cache);
        }

        /// <summary>
        /// During a media change it only releases the current UpdateMedia step; the stall-timing
        /// stamps and caches are left untouched.
        /// </summary>
        private void MediaPlayer_OnPlaying(object sender, EventArgs e)
        {
            // Ignore Play() fired off at the end of a media change
            if (ChangingMedia)
            {
                VideoDiagnostics.Log("VLC.Event", Media?.Key, "Playing (during media change)");
                _changeMediaTcs?.TrySetResult();
                return;
            }

            // Stamp the playback transition for the stall monitor's grace period
            _lastBecamePlayingAt = DateTime.Now;
            // Reset so the stall measurement only counts silence after actual playback
            _lastTimeChangedAt = DateTime.Now;
            _lastTimeChangedLoggedAt = DateTime.MinValue;
            VideoDiagnostics.Log("VLC.Event", Media?.Key, $"Playing vout={GetVoutCount()}");

            // Set directly so background readers see Playing at once; the refresh that follows may
            // then replace it with VLC's own reported state.
            _cachedState = VLCState.Playing;
            UpdateCachedMediaPlayerInfoSafe();
            OnCompleteCommand(CommandType.Play, true);
            OnStateChanged();
        }

        /// <summary>
        /// Like the Playing handler, during a media change it only releases the current UpdateMedia
        /// step.
        /// </summary>
        private void MediaPlayer_OnPaused(object sender, EventArgs e)
        {
            // Ignore Pause() fired off at the end of a media change
            if (ChangingMedia)
            {
                VideoDiagnostics.Log("VLC.Event", Media?.Key, $"Paused (during media change) vout={GetVoutCount()}");
                _changeMediaTcs?.TrySetResult();
                return;
            }
            VideoDiagnostics.Log("VLC.Event", Media?.Key, $"Paused vout={GetVoutCount()}");

            // Reset the TimeChanged log throttle
            _lastTimeChangedLoggedAt = DateTime.MinValue;

            // Set directly before the refresh for the same reason as in the Playing handler.
            _cachedState = VLCState.Paused;
            UpdateCachedMediaPlayerInfoSafe();
            OnCompleteCommand(CommandType.Pause, true);
            OnStateChanged();
        }

        /// <summary>
        /// Any failure or missing player reads as 0, which the seek paths treat as no surface and
        /// park the seek for retry.
        /// </summary>
        private uint GetVoutCount()
        {
            try { return MediaPlayer?.VoutCount ?? 0; }
            catch { return 0; }
        }

        /// <summary>
        /// Unlike Playing and Paused, it is not suppressed during a media change and does not
        /// release _changeMediaTcs.
        /// </summary>
        private void MediaPlayer_OnStopped(object sender, EventArgs e)
        {
            VideoDiagnostics.Log("VLC.Event", Media?.Key, "Stopped");
            _cachedState = VLCState.Stopped;
            UpdateCachedMediaPlayerInfoSafe();
            OnCompleteCommand(CommandType.Stop, true);
            OnStateChanged();
        }

        private void MediaPlayer_MediaChanged(object sender, MediaPlayerMediaChangedEventArgs e)
        {
            VideoDiagnostics.Log("VLC.Event", Media?.Key, "MediaChanged");
            // Releases the first UpdateMedia step as soon as VLC takes the new media.
            _changeMediaTcs?.TrySetResult();
        }

        private void MediaPlayer_EndReached(object sender, EventArgs e)
        {
            VideoDiagnostics.Log("VLC.Event", Media?.Key, "EndReached");
            // With Ended cached, Play, Pause and Stop take their Ended branches and drive state
            // through these handlers instead of calling VLC.
            _cachedState = VLCState.Ended;
            UpdateCachedMediaPlayerInfoSafe();
            OnEndReached();
        }

        /// <summary>
        /// The parked seek is read and cleared here on the VLC event thread, so each one is retried
        /// at most once; the retry itself runs on the UI thread.
        /// </summary>
        private void MediaPlayer_OnVout(object sender, MediaPlayerVoutEventArgs e)
        {
            // Retries a seek that arrived while the surface was destroyed
            // (VoutCount==0) once the surface is back.
            VideoDiagnostics.Log("VLC.Vout", Media?.Key,
                $"count={e.Count} pendingRecovery={(_pendingVoutRecoverySeek < 0 ? "-" : _pendingVoutRecoverySeek.ToString() + "ms")}");

            // A count of zero means the surface is gone; the parked seek stays until an output
            // comes back.
            if (e.Count <= 0) return;

            long seekMs = _pendingVoutRecoverySeek;
            _pendingVoutRecoverySeek = -1;

            Dispatcher dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null) return;

            // Not awaited: the handler returns at once, and the queued work re-checks disposal
            // before touching the player.
            dispatcher.InvokeAsync(() =>
            {
                try
                {
                    if (IsDisposed || MediaPlayer == null) return;

                    if (seekMs >= 0)
                    {
                        VideoDiagnostics.Log("VLC.Vout", Media?.Key,
                            $"retrying lost seek to {seekMs}ms (vout now {GetVoutCount()})");
                        // Sets the full target directly, without the pre-seek and NextFrame of the
                        // paused path.
                        MediaPlayer.Time = seekMs;
                        _cachedTime = seekMs;
                    }
                    else
                    {
                        VideoDiagnostics.Log("VLC.Vout", Media?.Key,
                            $"surface-wake: no pending seek (vout now {GetVoutCount()})");
                    }

                    // Touch VoutCount once more
                    try { _ = MediaPlayer.VoutCount; } catch { }
                }
                catch (Exception ex)
                {
                    RLLogger.GetLogger().LogException(ex);
                }
            });
        }


        #endregion

        /// <summary>
        /// Order matters: cancel one-shot tokens, stop the three loops, mute and stop VLC, wait
        /// briefly, detach handlers, close windows on the UI thread, then dispose the player and
        /// finally run base cleanup.
        /// </summary>
        protected override void DisposeMediaPlayer()
        {
            // Cancel spawned wait/retry tasks by cancelling their tokens.
            try { _resumeWakeCts?.Cancel(); _resumeWakeCts?.Dispose(); _resumeWakeCts = null; } catch { }
            try { _scrubNextFrameCts?.Cancel(); _scrubNextFrameCts?.Dispose(); _scrubNextFrameCts = null; } catch { }

            // Stop our watchdog loops

            try
            {
                _stallMonitorCts?.Cancel();
                // Waits up to 1 s for the loop to notice cancellation; if it is still running, the
                // finally disposes the token source and clears the fields anyway.
                _stallMonitorTask?.Wait(TimeSpan.FromSeconds(1));
            }
            catch (AggregateException ex) when (ex.InnerException is OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                RLLogger.GetLogger().LogException(ex);
            }
            finally
            {
                _stallMonitorCts?.Dispose();
                _stallMonitorCts = null;
                _stallMonitorTask = null;
            }


            try
            {
                _diagnosticsHeartbeatCts?.Cancel();
                // Same bounded wait and cleanup as the stall monitor.
                _diagnosticsHeartbeatTask?.Wait(TimeSpan.FromSeconds(1));
            }
            catch (AggregateException ex) when (ex.InnerException is OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                RLLogger.GetLogger().LogException(ex);
            }
            finally
            {
                _diagnosticsHeartbeatCts?.Dispose();
                _diagnosticsHeartbeatCts = null;
                _diagnosticsHeartbeatTask = null;
            }


            try
            {
                _surfaceTickleCts?.Cancel();
                // Same bounded wait and cleanup as the stall monitor.
                _surfaceTickleTask?.Wait(TimeSpan.FromSeconds(1));
            }
            catch (AggregateException ex) when (ex.InnerException is OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                RLLogger.GetLogger().LogException(ex);
            }
            finally
            {
                _surfaceTickleCts?.Dispose();
                _surfaceTickleCts = null;
                _surfaceTickleTask = null;
            }

            try
            {
                // Stop vout from outliving the media player
                MediaPlayer.Mute = true;
                MediaPlayer.Stop();
            }
            catch (Exception ex)
            {
                RLLogger.GetLogger().LogException(ex);
            }

            // Give the input thread some time to stop
            Thread.Sleep(200);


            // Remove event handlers
            MediaPlayer.TimeChanged -= MediaPlayer_TimeChanged;
            MediaPlayer.Buffering -= MediaPlayer_Buffering;
            MediaPlayer.Playing -= MediaPlayer_OnPlaying;
            MediaPlayer.Paused -= MediaPlayer_OnPaused;
            MediaPlayer.Stopped -= MediaPlayer_OnStopped;
            MediaPlayer.MediaChanged -= MediaPlayer_MediaChanged;
            MediaPlayer.EndReached -= MediaPlayer_EndReached;
            MediaPlayer.Vout -= MediaPlayer_OnVout;

            // Close the player window and its overlay window.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Application.Current.Windows is copied into a list before searching.
                var overlays = new List<Window>();

                foreach (Window window in Application.Current.Windows) overlays.Add(window);

                // The player window is the one whose view model references this player.
                var mainWindow = overlays.FirstOrDefault(x => x.DataContext is IVideoPlayerViewModel vm && vm.MediaPlayer == this);
                // The overlay is the first hidden window whose measured size equals the control's
                // current size; if none matches, only the player window is closed.
                var overlay = overlays.FirstOrDefault(x => x.Visibility == Visibility.Hidden && x.DesiredSize.Width == Control.ActualWidth && x.DesiredSize.Height == Control.ActualHeight);

                mainWindow?.Close();

                if (overlay == null) return;

                overlay.Close();

            });

            // Dispose after all UI stuff stopped/pending
            MediaPlayer.Dispose();

            // Base cleanup runs last, after the native player has been disposed.
            base.DisposeMediaPlayer();
        }
    }
}
