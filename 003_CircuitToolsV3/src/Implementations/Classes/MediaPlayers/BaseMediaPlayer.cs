/*
 * Provides an abstract media-player base that sends every playback command through one semaphore,
 * runs the command's action on the WPF dispatcher, and then waits until a subclass confirms it
 * through OnCompleteCommand or a timeout fails it. Seeks and most media changes are not run when
 * requested. SetTime and SetMediaAsync only record a pending value, and each AutoUpdateFrameAsync
 * tick applies the pending media change first, or else the latest pending seek. The pending seek
 * position, pending media, current completion signal and disposed flag are shared between the
 * public calls, the tick and subclass callbacks. Dispose takes the same semaphore, so it waits for
 * a running command before marking the player disposed.
 */
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Services;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.ViewModels;
using Melmevo.Core;
using Melmevo.Utilities;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace CircuitToolsV3.Implementations.Classes.MediaPlayers;

/// <summary>
/// For Play, Pause, Stop, Seek and MediaChanged the base never completes the command itself.
/// Subclasses call OnCompleteCommand with the matching CommandType once the player confirms the
/// change; without that call the awaiting command returns false after its timeout.
/// </summary>
public abstract class BaseMediaPlayer : ServiceBase, IMediaPlayer
{
    private const bool LoggingEnabled = false;

    #region Variables

    /// <summary>
    /// Count of one, so at most one command, or the disposal sequence, holds it at a time;
    /// everything else waits in WaitAsync until it is released.
    /// </summary>
    private readonly SemaphoreSlim commandSemaphore = new(1, 1);
    /// <summary>
    /// Guards currentCommandTcs and currentCommandType, which the command runner, the timeout
    /// callback on a timer thread and subclass OnCompleteCommand calls all touch.
    /// </summary>
    private readonly object stateLock = new();
    /// <summary>
    /// Completion signal of the command currently waiting for confirmation; null when no command is
    /// waiting.
    /// </summary>
    private TaskCompletionSource<bool> currentCommandTcs;
    /// <summary>
    /// Type of the waiting command; OnCompleteCommand resolves currentCommandTcs only when its type
    /// argument matches this value or is null.
    /// </summary>
    private CommandType currentCommandType;
    /// <summary>
    /// Starts true and is cleared by OnInitialisedAsync; this class never reads it.
    /// </summary>
    protected bool Initialising = true;

    /// <summary>
    /// Set by Restart before RestartRequested is raised; nothing in this class clears it.
    /// </summary>
    protected bool AwaitingRestart;
    /// <summary>
    /// Set while AutoUpdateFrameAsync applies a pending media change.
    /// While set, AutoUpdateFrameAsync skips frame updates.
    /// </summary>
    protected bool ChangingMedia;
    /// <summary>
    /// When the latest seek was requested, or, if a seek was still pending after a media change,
    /// when that change finished; used only for timing and exposed as LastSeekTime.
    /// </summary>
    private DateTime lastSeekTime = DateTime.MinValue;
    /// <summary>
    /// Pending seek target in milliseconds, with -1 meaning no pending seek. SetTime clamps
    /// requests to 0 or more, so any value of 0 or above is a real request.
    /// </summary>
    private double lastSeekPosition = -1;
    /// <summary>
    /// SetMediaAsync overwrites this, so only the latest request survives; ApplyMediaChangeAsync
    /// clears it before running the change.
    /// </summary>
    protected MediaMetadata PendingMediaChange;

    /// <summary>
    /// Volatile because Dispose writes it while commands and callbacks on other threads read it
    /// without taking stateLock.
    /// </summary>
    protected volatile bool IsDisposed;

    #endregion

    #region Accessors

    /// <summary>Gets the player state.</summary>
    public abstract PlayerState State { get; }

    /// <summary>Gets the current player time.</summary>
    public abstract long Time { get; }

    /// <summary>
    /// Returns the raw player time directly from the media player,
    /// bypassing any overrides in ActMediaPlayer that may return
    /// a scaled or fixed-frame equivalent.
    /// Used for displaying actual video time in the UI.
    /// </summary>
    public virtual long ActualTime => Time;

    /// <summary>Gets the current FPS.</summary>
    public abstract double Fps { get; }

    /// <summary>Media being played.</summary>
    public MediaMetadata Media { get; protected set; }

    /// <summary>Gets a value indicating whether the player is muted.</summary>
    public abstract bool Muted { get; }

    /// <summary>Gets a value indicating how long to wait between automatic update requests.</summary>
    public abstract TimeSpan AutoUpdateInterval { get; }

    /// <summary>
    /// Get the time of the last requested seek — provides insight
    /// into how long the seek operation has lasted.
    /// </summary>
    public DateTime LastSeekTime => lastSeekTime;

    #endregion

    #region Events

    /// <summary>
    /// Event handler for when the player's buffering state changes.
    /// </summary>
    public event EventHandler<double> Buffering;

    /// <summary>
    /// Event handler for when the player's state changes.
    /// </summary>
    public event EventHandler<PlayerState> StateChanged;

    /// <summary>
    /// Event handler for when the player reaches the end of the media.
    /// </summary>
    public event EventHandler<EventArgs> EndReached;

    /// <summary>
    /// Gets or sets the user control for this media player.
    /// </summary>
    public FrameworkElement Control { get; set; }

    /// <summary>
    /// Event raised when the player requests a full restart (dispose and recreate).
    /// Triggered when playback state becomes unstable.
    /// </summary>
    public event EventHandler<EventArgs> RestartRequested;

    #endregion

    #region Init and Dispose

    protected BaseMediaPlayer()
    {
    }

    /// <summary>Initialises the player for the given video player view model.</summary>
    public abstract Task InitialiseAsync(IVideoPlayerViewModel iVideoPlayerViewModel);

    /// <summary>Retrieve resources required once the player has been initialised.</summary>
    /// <param name="isFullScreenVideoPlayer">Flag for if the application is in full screen.</param>
    public virtual Task OnInitialisedAsync(bool isFullScreenVideoPlayer = false)
    {
        Initialising = false; // Set initialising to false so that property changed events can be fired again
        // Raised once here so listeners receive the state as it stands after initialisation.
        OnStateChanged();
        return Task.CompletedTask;
    }

    #endregion

    #region Command Execution

    /// <summary>
    /// True while a SetTime request has not yet been consumed by a tick or cleared by play, pause,
    /// stop or ClearPendingSeek.
    /// </summary>
    protected bool HasPendingSeek => lastSeekPosition >= 0;

    /// <summary>Play the media.</summary>
    public async Task<bool> PlayAsync()
    {
        // A player that is already playing counts as success without queuing a command, so there
        // is no semaphore wait and no timeout.
        if (State == PlayerState.Playing)
        {
            return true;
        }

        // The pending seek is dropped inside the action, on the UI thread while the semaphore is
        // held, so a later tick cannot seek a player that has just started. The action does not
        // call OnCompleteCommand, so this returns true only when a subclass confirms Play, and
        // false after 5000 ms otherwise.
        return await ExecuteCommandAsync(CommandType.Play, () => { ClearOldTimeAtRate(); Play(); });
    }

    protected abstract void Play();

    /// <summary>Pause the media.</summary>
    public async Task<bool> PauseAsync()
    {
        if (State == PlayerState.Paused)
        {
            return true;
        }

        // Follows the same pattern as PlayAsync: the pending seek is dropped, and success depends
        // on the subclass completing the Pause command within 5000 ms.
        return await ExecuteCommandAsync(CommandType.Pause, () => { ClearOldTimeAtRate(); Pause(); });
    }

    protected abstract void Pause();

    /// <summary>Stop.</summary>
    public async Task<bool> StopAsync()
    {
        if (State == PlayerState.Stopped)
        {
            return true;
        }

        // Stop follows the same completion rule as Play and Pause.
        return await ExecuteCommandAsync(CommandType.Stop, () => { ClearOldTimeAtRate(); Stop(); });
    }

    protected abstract void Stop();

    /// <summary>
    /// Sets the mute state (true = muted, false = not muted).
    /// </summary>
    public async Task<bool> SetMuteAsync(bool mute)
    {
        // Execute the command asynchronously
        return await ExecuteCommandAsync(CommandType.Mute, () =>
        {
            SetMute(mute);
            // Mute completes itself right after SetMute, so the wait loop finds the signal already
            // resolved and returns true without polling.
            OnCompleteCommand(CommandType.Mute, true);
        });
    }

    protected abstract void SetMute(bool mute);

    /// <summary>
    /// Sets the new play rate (1 = normal rate).
    /// </summary>
    public async Task<bool> SetRateAsync(double rate)
    {
        // Both values are read before queuing, because the rate command may wait behind other
        // commands that change the state and the position.
        bool wasPlaying = State == PlayerState.Playing;
        long timeAtRateChange = Time;

        bool result = await ExecuteCommandAsync(CommandType.Rate, () =>
        {
            SetRate((float)rate); // Change internal rate value first
            // Completed immediately, as with mute; the player does not have to confirm the new
            // rate.
            OnCompleteCommand(CommandType.Rate, true);
        });

        // When not playing, force a frame update at the recorded time so the rate change is applied from the correct position
        if (!wasPlaying)
        {
            // Runs after the rate command has released the semaphore, because UpdateFrameAsync
            // queues its own play, pause and seek commands; its outcome does not change the
            // returned result. Example: the player is paused at 12000 ms and the rate is set, then
            // play, a 20 ms delay, pause and a seek to 12000 ms refresh the frame.
            await UpdateFrameAsync(timeAtRateChange);
        }

        return result;
    }

    protected abstract void SetRate(double rate);

    protected abstract Task UpdateMedia(MediaMetadata media);

    /// <summary>
    /// Skip the media to the next frame (must be paused).
    /// Uses semaphore for proper command serialization.
    /// </summary>
    public async Task<bool> NextFrameAsync()
    {
        return await NextFrameAsync(null);
    }

    /// <summary>
    /// Skip the media to the next frame with optional time validation check.
    /// </summary>
    /// <param name="shouldProceed">Optional callback to check if frame advance should proceed (e.g., validate time hasn't changed)</param>
    public async Task<bool> NextFrameAsync(Func<bool> shouldProceed)
    {
        // The check runs on the UI thread only once this command holds the semaphore, so it sees
        // the state left by any commands queued ahead of it.
        return await ExecuteCommandAsync(CommandType.NextFrame, () =>
        {
            // If a validation callback is provided, check it before executing
            if (shouldProceed != null && !shouldProceed())
            {
                // A skipped step still completes with true, so the caller is not held until the
                // 5000 ms timeout.
                OnCompleteCommand(CommandType.NextFrame, true);
                return; // Skip the operation (time changed, no longer valid)
            }
            NextFrame();
            OnCompleteCommand(CommandType.NextFrame, true);
        });
    }

    protected abstract void NextFrame();

    /// <summary>Sets the text rendered on top of the media (VLC-specific).</summary>
    /// <param name="text">Text to display.</param>
    /// <param name="parameters">Parameters to set on VLC, e.g. angle, size, color.</param>
    public async Task<bool> SetDisplayTextAsync(string text, params (object Parameter, object Value)[] parameters)
    {
        // Bypasses the command semaphore: the text is posted to the dispatcher and awaited,
        // regardless of any queued command.
        if (this.IsDisposed)
            return false;

        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null)
            return false;

        await dispatcher.BeginInvoke(() => SetDisplayText(text, parameters));
        return true;
    }

    protected abstract void SetDisplayText(string text, params (object Parameter, object Value)[] parameters);

    /// <summary>
    /// Applies the pending media change (if any) as a serialized command.
    /// </summary>
    protected async Task ApplyMediaChangeAsync()
    {
        if (PendingMediaChange == null)
            return;

        // Taken and cleared before queuing, so a SetMediaAsync call made while this change waits
        // or runs becomes a new pending change and is neither lost nor applied twice.
        var updatedMedia = PendingMediaChange;
        PendingMediaChange = null;
        // Uses the Func<Task> overload because UpdateMedia returns a Task, and allows 10000 ms
        // because the subclass must confirm with OnCompleteCommand(MediaChanged). The result is
        // discarded.
        await ExecuteCommandAsync(CommandType.MediaChanged, () => UpdateMedia(updatedMedia), 10000);
    }

    /// <summary>
    /// Queues a media change. It is applied straight away when playing or ended,
    /// otherwise on the next auto-update tick.
    /// </summary>
    public async Task SetMediaAsync(MediaMetadata media)
    {
        // A null request is ignored and leaves any earlier pending media in place.
        if (media == null)
            return;

        PendingMediaChange = media;
        // While playing or ended the change is applied at once. In other states it waits for the
        // next AutoUpdateFrameAsync tick, and a later call before that tick replaces it.
        if (State == PlayerState.Playing || State == PlayerState.Ended)
        {
            await ApplyMediaChangeAsync();
        }
    }

    /// <summary>Seeks to the given time as a serialized command, unless playing.</summary>
    private async Task UpdateTimeAsync(TimeSpan time)
    {
        // While playing, the seek is skipped without queuing, and AutoUpdateFrameAsync still
        // clears the matching pending position afterwards.
        if (State == PlayerState.Playing)
            return;

        // UpdateTime returns void, so the Action overload is used; the seek finishes only when a
        // subclass calls OnCompleteCommand(Seek), or fails after 5000 ms.
        await ExecuteCommandAsync(CommandType.Seek, () => UpdateTime(time));
    }

    /// <summary>
    /// Sets the time in milliseconds (fire-and-forget, debounced).
    /// The seek is applied on the next auto-update tick.
    /// Rapid calls are collapsed — only the most recent position is executed.
    /// </summary>
    public void SetTime(double timeMilliseconds)
    {
        // Read before the overwrite only so the log can show which request is being replaced.
        double previousPendingMs = lastSeekPosition; // capture BEFORE overwrite
        lastSeekTime = DateTime.Now;
        // Only the position and the time are stored, and nothing runs until a tick. Example:
        // SetTime(-50) stores 0, and calling SetTime(1000) and then SetTime(1200) before a tick
        // leaves 1200 as the only seek applied.
        lastSeekPosition = Math.Max(0, timeMilliseconds);

        VideoDiagnostics.Log("Player.SetTime", Media?.Key, $"req={lastSeekPosition}ms prevPending={(previousPendingMs < 0 ? "-" : $"{previousPendingMs:F0}ms")} state={State}");
        SetDisplayText("SET TIME", $"requested {lastSeekPosition}ms");
    }

    /// <summary>
    /// Seek used for frame-accurate navigation (keyboard arrows, go-to-time).
    /// By default this behaves like <see cref="SetTime"/>.
    /// </summary>
    public virtual void SetTimeImmediate(double timeMilliseconds)
    {
        // Virtual, so a subclass can replace the deferred behaviour for navigation seeks.
        SetTime(timeMilliseconds);
    }

    protected void ClearPendingSeek()
    {
        // Resets to the -1 value that HasPendingSeek and the tick treat as no pending seek.
        lastSeekPosition = -1;
    }

    /// <summary>
    /// Determines whether the auto-update should force-update the player's media position/frame
    /// for this tick. Default behaviour: update unless the player is currently playing
    /// (continuous playback drives its own position).
    /// Subclasses can override to apply stricter rules — e.g. coalescing while seek commands
    /// are inflight (master-listener case), or deferring to controlling player (multi-instance).
    /// </summary>
    public virtual bool ShouldAutoUpdateFrame(bool isControllingPlayer, int playerCount, SessionMode sessionMode, TimeSpan timeSinceLastSeek, TimeSpan timeSinceLastAutoUpdate)
    {
        // Base rule: any player pressed Play → its own tick drives it, no force update.
        if (State == PlayerState.Playing)
        {
            return false;
        }
        // The remaining parameters are not consulted by this base rule, so any state other than
        // playing asks for a frame update.
        return true;
    }

    /// <summary>
    /// Called on each auto-update tick. Applies a pending media change if there is one,
    /// otherwise applies the most recent pending seek.
    /// </summary>
    public async Task AutoUpdateFrameAsync(DateTime eventTime)
    {
        // A media change takes priority over a pending seek. The ChangingMedia test stops a tick
        // that arrives while an earlier tick is still applying a change from starting a second
        // one.
        if (PendingMediaChange != null && !ChangingMedia)
        {
            VideoDiagnostics.Log("Player.AutoUpd", Media?.Key, $"applying media change -> {Path.GetFileName(PendingMediaChange.Path)}");
            // Set and announced before the await so that listeners and overlapping ticks see the
            // change in progress; the finally block clears it even if the change throws.
            ChangingMedia = true;
            OnStateChanged();
            var changeStartTicks = DateTime.Now.Ticks;
            try
            {
                await ApplyMediaChangeAsync();
            }
            finally
            {
                ChangingMedia = false;
                OnStateChanged();
            }
            var changeMs = (DateTime.Now.Ticks - changeStartTicks) / TimeSpan.TicksPerMillisecond;
            VideoDiagnostics.Log("Player.AutoUpd", Media?.Key, $"media change done in {changeMs}ms pendingSeek={(lastSeekPosition < 0 ? "-" : lastSeekPosition + "ms")}");
            // A seek requested before or during the change is kept for the next tick; its
            // timestamp is reset so its queue age is measured from the end of the media change.
            if (lastSeekPosition >= 0) lastSeekTime = DateTime.Now;
        }
        else
        {
            // Reached by a tick that overlaps a running change; it leaves without seeking, so the
            // seek is applied to the new media on a later tick.
            if (ChangingMedia)
            {
                VideoDiagnostics.Log("Player.AutoUpd", Media?.Key, "skip: ChangingMedia still true");
                return;
            }

            if (lastSeekPosition >= 0)
            {
                // Copied so the value sent to the player can afterwards be compared with whatever
                // SetTime stored in the meantime.
                var seekPos = lastSeekPosition;
                var seekQueuedMs = (DateTime.Now - lastSeekTime).TotalMilliseconds;
                VideoDiagnostics.Log("Player.AutoUpd", Media?.Key, $"applying seek={seekPos}ms queued {seekQueuedMs:F0}ms ago");
                SetDisplayText("AUTO UPDATE", $"applying pending seek to {seekPos}ms (queued {seekQueuedMs:F0}ms ago)");
                var seekStartTicks = DateTime.Now.Ticks;
                bool previewStillRequested = false;
                try
                {
                    await UpdateTimeAsync(TimeSpan.FromMilliseconds(seekPos));
                }
                finally
                {
                    // The pending seek is cleared only if no newer request arrived during the
                    // seek. Example: if SetTime(5400) is called while seeking to 5000 ms, 5400
                    // stays pending for the next tick; if the value is still 5000 it is reset to
                    // -1, even when the seek failed or threw.
                    previewStillRequested = lastSeekPosition == seekPos;
                    if (previewStillRequested)
                    {
                        lastSeekPosition = -1;
                    }
                }
                var seekMs = (DateTime.Now.Ticks - seekStartTicks) / TimeSpan.TicksPerMillisecond;
                VideoDiagnostics.Log("Player.AutoUpd", Media?.Key, $"seek done in {seekMs}ms cleared={previewStillRequested} newPending={(lastSeekPosition < 0 ? "-" : $"{lastSeekPosition}ms")}");
            }
        }
    }

    /// <summary>
    /// Forces the displayed frame to refresh at the given time by briefly playing,
    /// pausing and then seeking. Does nothing while playing.
    /// </summary>
    private async Task UpdateFrameAsync(double time)
    {
        // Skipped while playing, because the refresh relies on a play and pause cycle.
        if (State == PlayerState.Playing)
            return;

        SetDisplayText("FORCE FRAME UPDATE", $"Started to time {time}ms");
        try
        {
            // Each step is a separate serialized command, so the sequence can take up to three
            // command timeouts plus the 20 ms delay. PlayAsync also clears any pending seek, and
            // PlayAsync and PauseAsync return at once if the state already matches.
            await PlayAsync();
            await Task.Delay(20);
            await PauseAsync();
            await UpdateTimeAsync(TimeSpan.FromMilliseconds(time));
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed, so SetRateAsync still returns the result of the
            // rate command.
            RLLogger.GetLogger().LogMessage($"UpdateFrameAsync {time} : {ex}");
        }
        SetDisplayText("FORCE FRAME UPDATE", $"Ended to time {time}ms");
    }

    /// <summary>
    /// Clears the pending seek position before a play, pause or stop command.
    /// </summary>
    private void ClearOldTimeAtRate()
    {
        // Has the same effect as ClearPendingSeek; called inside the play, pause and stop actions.
        lastSeekPosition = -1;
    }

    protected abstract void UpdateTime(TimeSpan time);

    #endregion

    #region Command Queue Management

    /// <summary>
    /// Executes a media player command (e.g., Play, Pause, Stop) asynchronously
    /// while ensuring that only one command runs at a time via a semaphore lock.
    /// Also tracks whether the command has completed using a TaskCompletionSource.
    /// </summary>
    /// <param name="commandType">The type of command being executed (e.g., Play, Pause, Stop, Seek).</param>
    /// <param name="asyncAction">The asynchronous action performing the player command.</param>
    /// <param name="timeoutMs">Optional timeout in milliseconds (default: 5000ms).</param>
    /// <returns>
    /// True if the command was executed successfully and the background thread confirmed completion;
    /// False if the operation timed out, failed, or the player was disposed.
    /// </returns>
    private async Task<bool> ExecuteCommandAsync(CommandType commandType, Func<Task> asyncAction, int timeoutMs = 5000)
    {
        // Without a WPF application there is no dispatcher to run the action on, so the command
        // fails immediately.
        if (Application.Current?.Dispatcher == null)
            return false;

        if (IsDisposed)
            return false;

        var queuedTicks = DateTime.Now.Ticks;
        if (commandSemaphore.CurrentCount == 0)
            VideoDiagnostics.Log("Player.ExecCmd", Media?.Key, $"{commandType} (async) waiting on semaphore (contended)");
        // The wait for the semaphore has no limit; timeoutMs only starts after the action has run.
        await commandSemaphore.WaitAsync();

        // Checked again because Dispose sets IsDisposed while holding the semaphore, so a command
        // that was waiting behind it must give up and hand the semaphore back.
        if (IsDisposed)
        {
            commandSemaphore.Release();
            return false;
        }

        try
        {
            // Any signal of the same type still recorded, for example one left behind when an
            // earlier action threw, is resolved with false before the new one is recorded.
            OnCompleteCommand(commandType, false);
            var tcs = new TaskCompletionSource<bool>();
            SetCurrentCommand(commandType, tcs);

            try
            {
                // InvokeAsync on an async lambda yields a dispatcher operation that wraps a Task.
                // Unwrap waits for that inner Task, so an asynchronous UpdateMedia finishes or
                // throws before the wait for confirmation starts.
                await Application.Current.Dispatcher.InvokeAsync(async () => await asyncAction()).Task.Unwrap();
            }
            catch
            {
                // An exception from the action fails the command at once, without waiting for the
                // timeout.
                tcs.TrySetResult(false);
                return false;
            }

            using var timeoutCts = new CancellationTokenSource(timeoutMs);
            // On timeout the signal is failed only if it is still the current one, so a command
            // that has already completed or been replaced is left alone. The check runs under
            // stateLock so it cannot interleave with OnCompleteCommand.
            _ = timeoutCts.Token.Register(() =>
            {
                lock (stateLock)
                {
                    if (currentCommandTcs != tcs)
                        return;
                    currentCommandTcs = null;
                    tcs.TrySetResult(false);
                }
            });

            // Polls every 50 ms; a command already confirmed during the action skips the delay
            // entirely.
            while (!tcs.Task.IsCompleted)
            {
                await Task.Delay(50);
            }

            bool success = await tcs.Task;
            bool wasTimeout = timeoutCts.IsCancellationRequested;
            if (wasTimeout)
                VideoDiagnostics.Log("Player.ExecCmd", Media?.Key, $"{commandType} (async) TIMED OUT after {timeoutMs}ms");
            else if (commandType == CommandType.Seek || commandType == CommandType.MediaChanged)
            {
                // Only seeks and media changes are timed, measured from queuing so the semaphore
                // wait is included, and only those over 100 ms or those that failed are logged.
                var elapsedMs = (DateTime.Now.Ticks - queuedTicks) / TimeSpan.TicksPerMillisecond;
                if (elapsedMs > 100 || !success)
                    VideoDiagnostics.Log("Player.ExecCmd", Media?.Key, $"{commandType} (async) done in {elapsedMs}ms result={success}");
            }
            return success;
        }
        finally
        {
            commandSemaphore.Release();
        }
    }

    /// <summary>
    /// Executes a media player command (e.g., Play, Pause, Stop) synchronously
    /// while ensuring that only one command runs at a time via a semaphore lock.
    /// Also tracks whether the command has completed (or timed out) using a TaskCompletionSource.
    /// </summary>
    /// <param name="commandType">The type of command being executed (e.g., Play, Pause, Stop, Seek).</param>
    /// <param name="action">The synchronous action performing the player command.</param>
    /// <param name="timeoutMs">Optional timeout in milliseconds (default: 5000ms).</param>
    /// <returns>
    /// True if the command was executed successfully and the background thread confirmed completion;
    /// False if the operation timed out, failed, or the player was destroyed.
    /// </returns>
    private async Task<bool> ExecuteCommandAsync(CommandType commandType, Action action, int timeoutMs = 5000)
    {
        if (Application.Current?.Dispatcher == null)
            return false;

        // Log every non-Seek command always; only log Seek if time actually moved.
        if (commandType != CommandType.Seek || Maths.Compare(Time, lastSeekPosition) != ValueIs.Equal)
            SetDisplayText("EXECUTE COMMAND", $"{commandType} requested");

        if (IsDisposed)
            return false;

        var queuedTicks = DateTime.Now.Ticks;
        // Sampled before waiting so the log records whether this command had to queue.
        bool contended = commandSemaphore.CurrentCount == 0;
        if (contended)
            VideoDiagnostics.Log("Player.ExecCmd", Media?.Key, $"{commandType} waiting on semaphore (contended)");
        await commandSemaphore.WaitAsync(); // waiting for earlier commands (or media changes) to finish

        // The same disposal re-check as in the asynchronous overload.
        if (IsDisposed)
        {
            commandSemaphore.Release();
            return false;
        }

        var queueWaitMs = (DateTime.Now.Ticks - queuedTicks) / TimeSpan.TicksPerMillisecond;
        if (contended || queueWaitMs > 50)
            VideoDiagnostics.Log("Player.ExecCmd", Media?.Key, $"{commandType} entered semaphore after {queueWaitMs}ms");

        // The same condition as before the wait: a seek to the time the player already reports
        // does not post the overlay text.
        if (commandType != CommandType.Seek || Maths.Compare(Time, lastSeekPosition) != ValueIs.Equal)
            SetDisplayText("EXECUTE COMMAND", $"{commandType}");

        try
        {
            // Cancel any pending command of the SAME TYPE.
            // Different command types don't cancel each other.
            OnCompleteCommand(commandType, false);
            var tcs = new TaskCompletionSource<bool>();
            SetCurrentCommand(commandType, tcs);

            try
            {
                if (commandType == CommandType.Seek)
                {
                    // A seek issued on the UI thread runs inline instead of being posted, so it
                    // executes before this method's first await; from other threads it is
                    // marshalled with InvokeAsync.
                    if (Application.Current.Dispatcher.CheckAccess())
                    {
                        action();
                    }
                    else
                    {
                        await Application.Current.Dispatcher.InvokeAsync(action);
                    }
                    // Yield once before releasing the command semaphore.
                    await Task.Yield();
                }
                else
                {
                    // Other commands are always posted through the dispatcher, even from the UI
                    // thread, so their action runs after any work already queued there.
                    await Application.Current.Dispatcher.InvokeAsync(action);
                }
            }
            catch
            {
                tcs.TrySetResult(false);
                return false;
            }

            // The timeout starts only once the action has returned, so the total wait is the queue
            // time plus the action time plus up to timeoutMs.
            using var timeoutCts = new CancellationTokenSource(timeoutMs);
            _ = timeoutCts.Token.Register(() =>
            {
                lock (stateLock)
                {
                    if (currentCommandTcs != tcs)
                        return;
                    currentCommandTcs = null;
                    tcs.TrySetResult(false);
                }
            });

            while (!tcs.Task.IsCompleted)
            {
                await Task.Delay(50);
            }

            bool success = await tcs.Task;

            // Check if it was a timeout vs actual completion
            if (timeoutCts.IsCancellationRequested)
            {
                VideoDiagnostics.Log("Player.ExecCmd", Media?.Key, $"{commandType} TIMED OUT after {timeoutMs}ms");
                SetDisplayText("EXECUTE COMMAND", $"{commandType} timed out");
            }
            else if (commandType == CommandType.Seek || commandType == CommandType.MediaChanged)
            {
                var elapsedMs = (DateTime.Now.Ticks - queuedTicks) / TimeSpan.TicksPerMillisecond;
                if (elapsedMs > 100 || !success)
                    VideoDiagnostics.Log("Player.ExecCmd", Media?.Key, $"{commandType} done in {elapsedMs}ms result={success}");
            }

            return success;
        }
        finally
        {
            // Released even on an early return or an exception, so later commands are not blocked.
            commandSemaphore.Release();
            SetDisplayText("EXECUTE COMMAND", $"{commandType} exit");
        }
    }

    /// <summary>Records the command currently awaiting completion.</summary>
    private void SetCurrentCommand(CommandType commandType, TaskCompletionSource<bool> tcs)
    {
        // Written under stateLock so that OnCompleteCommand and the timeout callback never see a
        // signal paired with the wrong type.
        lock (stateLock)
        {
            currentCommandTcs = tcs;
            currentCommandType = commandType;
        }
    }

    /// <summary>
    /// Called by a player command (e.g., Play, Pause, Stop) once it has fully completed.
    /// This triggers the pending TaskCompletionSource created when the command was queued,
    /// signaling that the next command can safely execute.
    /// </summary>
    /// <param name="commandType">Optional, will allow for a TaskCompletionSource mid command to be allowed to be overridden by another instance of the same type.</param>
    protected void OnCompleteCommand(CommandType? commandType, bool result)
    {
        // Late completions after disposal, or when no application is running, are ignored.
        if (this.IsDisposed || Application.Current?.Dispatcher == null)
            return;

        lock (stateLock)
        {
            // TrySetResult() will return false if the command is no longer relevant (i.e. another command has been queued since this command started executing)
            if (currentCommandTcs != null && (!commandType.HasValue || currentCommandType == commandType.Value))
            {
                // A null type resolves whichever command is waiting, while a different type leaves
                // it waiting, so a Play confirmation cannot end a pending Seek.
                currentCommandTcs?.TrySetResult(result);
                // Cleared so that the timeout callback and later calls treat the command as
                // finished.
                currentCommandTcs = null;
            }
        }
    }

    #endregion

    #region ProtifiedInvokeEvents

    /// <summary>Invoke the Buffering event.</summary>
    protected void OnBuffering(double bufferingProgress)
    {
        this.Buffering?.Invoke(this, bufferingProgress);
    }

    /// <summary>Invoke the StateChanged event.</summary>
    protected void OnStateChanged()
    {
        // Both notifications read State at the moment they are raised, so they report whatever the
        // subclass returns at that point.
        this.OnPropertyChanged(nameof(State));
        this.StateChanged?.Invoke(this, State);
    }

    /// <summary>Invoke the EndReached event.</summary>
    protected void OnEndReached()
    {
        this.EndReached?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Triggers a full player restart (dispose and recreate).
    /// Called when playback state becomes unstable and recovery attempts fail.
    /// </summary>
    protected void Restart()
    {
        VideoDiagnostics.Log("Player.Restart", Media?.Key, $"restart requested state={State} lastSeekPosition={(lastSeekPosition < 0 ? "-" : lastSeekPosition + "ms")} pendingMediaChange={(PendingMediaChange == null ? "no" : "yes")} changingMedia={ChangingMedia}");
        SetDisplayText("RESTARTING", "Requesting a restart of the media player");

        AwaitingRestart = true; // Disable frame advancing until player is ready again
        // The state change is announced before RestartRequested, so listeners see AwaitingRestart
        // already set when the restart request arrives.
        OnStateChanged();
        this.RestartRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Sets the debug text to be rendered on the player.</summary>
    /// <param name="header">Debug unit.</param>
    /// <param name="message">Contents of the message to provide.</param>
    protected void SetDisplayText(string header, string message)
    {
    }

    #endregion

    #region Implementation of IDispose

    /// <summary>Disposes the object.</summary>
    public void Dispose()
    {
        // Calls the private Dispose(true), then suppresses finalization as in the standard dispose
        // pattern.
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>Disposes the object.</summary>
    /// <param name="disposing">Flag for disposing child managed objects.</param>
    private void Dispose(bool disposing)
    {
        // Once IsDisposed is set, repeated calls return at once.
        if (this.IsDisposed)
            return;

        if (!disposing)
            return;

        try
        {
            // Waits for any running command to release the semaphore, so disposal never overlaps
            // an executing command, and IsDisposed is set while the semaphore is held.
            commandSemaphore.Wait();
            this.IsDisposed = true;
            // Released so that commands already waiting in WaitAsync can enter, see IsDisposed and
            // return false; the one-second sleep gives them time to do so and blocks the calling
            // thread meanwhile.
            commandSemaphore.Release();
            Thread.Sleep(1000);

            // Reacquired before the outstanding signals are failed, so no command is in flight
            // while they are resolved.
            commandSemaphore.Wait();

            // Kill any pending tasks
            foreach (CommandType command in Enum.GetValues<CommandType>())
            {
                this.OnCompleteCommand(command, false);
            }

            commandSemaphore.Release();

            // The semaphore is disposed only after its final release, and the subclass then
            // releases its own player in DisposeMediaPlayer.
            commandSemaphore.Dispose();

            DisposeMediaPlayer();
        }
        catch (Exception ex)
        {
            // Logged and then rethrown, so the caller still sees the failure.
            RLLogger.GetLogger().LogException(ex, false);
            throw;
        }
    }

    /// <summary>Disposes of the media player.</summary>
    protected virtual void DisposeMediaPlayer()
    {
    }

    #endregion
}
