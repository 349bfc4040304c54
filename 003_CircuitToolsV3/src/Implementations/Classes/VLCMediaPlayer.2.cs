/*
 * Wraps a LibVLCSharp MediaPlayer behind the BaseMediaPlayer contract. VLC events for time, play,
 * pause, stop, end and media changes refresh a set of cached fields on the WPF dispatcher thread.
 * Time, Fps, Muted and the VLC-derived part of State read that cache rather than querying VLC.
 * Playback commands call VLC directly. UpdateMedia steps through a shared TaskCompletionSource
 * that the event handlers complete. Disposal mutes and stops the player, unhooks every handler,
 * closes related windows on the dispatcher and then disposes the VLC player.
 */
using System.Windows;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using LibVLCSharp.Shared;
using Melmevo.Utilities;

namespace CircuitToolsV3.Implementations.Classes;

public partial class VLCMediaPlayer : BaseMediaPlayer
{
	/// <summary>
	/// The Initialising, AwaitingRestart and ChangingMedia flags are checked first, in that order,
	/// so they override whatever VLC reports. Any cached VLC state other than the four mapped here,
	/// such as Opening or Error, becomes Undefined.
	/// </summary>
	public override PlayerState State
	{
		get
		{
			if (Initialising)
			{
				return PlayerState.Initialising;
			}

			if (AwaitingRestart)
			{
				return PlayerState.AwaitingRestart;
			}

			if (ChangingMedia)
			{
				return PlayerState.ChangingMedia;
			}

			if (MediaPlayer == null)
			{
				return PlayerState.Undefined;
			}

			try
			{
				return _cachedState switch
				{
					VLCState.Playing => PlayerState.Playing,
					VLCState.Paused => PlayerState.Paused,
					VLCState.Stopped => PlayerState.Stopped,
					VLCState.Ended => PlayerState.Ended,
					_ => PlayerState.Undefined
				};
			}
			catch (Exception e)
			{
				RLLogger.GetLogger().LogException(e, false);
				return PlayerState.Undefined;
			}
		}
	}

	/// <summary>
	/// Reads the live VLC time, whereas Time returns the value captured at the last cache refresh.
	/// </summary>
	public long ActualTime
	{
		get { return _mediaPlayer.Time; }
	}

	public override long Time
	{
		get { return _cachedTime; }
	}

	public override double Fps
	{
		get { return _cachedFps; }
	}

	public override bool Muted
	{
		get { return _cachedMuted; }
	}

	public override TimeSpan AutoUpdateInterval => TimeSpan.FromMilliseconds(50);

	public VLCMediaPlayer(MediaMetadata media, bool showLapName, string displayText, IGeneralSettingsModel iGeneralSettingsModel)
		: base(iGeneralSettingsModel)
	{
		_libVLC = IServiceHelper.GetService<BackgroundLibVLC>().Instance;

		// initialMedia is disposed when the constructor returns, after it has been handed to the
		// new player.
		using var initialMedia = new Media(_libVLC, media.Path);
		_mediaPlayer = new MediaPlayer(initialMedia) { Mute = true };
		Media = media;

		_mediaPlayer.SetAudioOutput("directsound");

		// SetDisplayText has an empty body in this class, so these marquee options have no effect.
		SetDisplayText(displayText,
					   (VideoMarqueeOption.Enable, showLapName ? 1 : 0),
					   (VideoMarqueeOption.Position, 8),
					   (VideoMarqueeOption.Color, 0xEE7624));

		// Fills the cache before any handler is attached, so State, Time and Fps hold real values
		// from the start.
		UpdateCachedValues();

		_mediaPlayer.TimeChanged += MediaPlayer_TimeChanged;
		_mediaPlayer.Buffering += MediaPlayer_Buffering;
		_mediaPlayer.Playing += MediaPlayer_OnPlaying;
		_mediaPlayer.Paused += MediaPlayer_OnPaused;
		_mediaPlayer.Stopped += MediaPlayer_OnStopped;
		_mediaPlayer.MediaChanged += MediaPlayer_OnMediaChanged;
		_mediaPlayer.EndReached += MediaPlayer_OnEndReached;
	}

	/// <summary>
	/// Playing and then pausing straight away opens the media and leaves the player paused rather
	/// than stopped.
	/// </summary>
	public override async Task InitialiseAsync(IVideoPlayerViewModel iVideoPlayerViewModel)
	{
		await PlayAsync();
		await PauseAsync();
	}

	public override async Task OnInitialisedAsync(bool isFullScreenVideoPlayer = false)
	{
		await base.OnInitialisedAsync(isFullScreenVideoPlayer);
	}

	/// <summary>
	/// Example: as the controlling player with local media in SessionMode.All, the interval is 50 ×
	/// 2 = 100 ms. A non-controlling player among 4 gets adjusted count max(0, 3 − 1) = 2, so 100 +
	/// 2 × 50 = 200 ms for local media or 300 ms otherwise, capped at 1000.
	/// </summary>
	public override bool ShouldAutoUpdateFrame(bool isControllingPlayer, int playerCount, SessionMode sessionMode, TimeSpan timeSinceLastSeek, TimeSpan timeSinceLastAutoUpdate)
	{
		if (!base.ShouldAutoUpdateFrame(isControllingPlayer, playerCount, sessionMode, timeSinceLastSeek, timeSinceLastAutoUpdate))
		{
			return false;
		}

		if (PendingMediaChange != null)
		{
			return true;
		}

		// More than a second after the last seek, auto updates stop unless a media change is
		// pending.
		if (timeSinceLastSeek > TimeSpan.FromSeconds(1))
		{
			return false;
		}

		int autoUpdateInterval;

		if (isControllingPlayer)
		{
			autoUpdateInterval = Media?.StorageType == MediaMetadata.MediaStorageType.Local ? 50 : 100;

			if (sessionMode == SessionMode.All)
			{
				autoUpdateInterval *= 2;
			}
		}
		else
		{
			var adjustedOtherPlayerCount = playerCount - 1;
			adjustedOtherPlayerCount = Math.Max(0, adjustedOtherPlayerCount - 1);
			autoUpdateInterval = Math.Min((Media?.StorageType == MediaMetadata.MediaStorageType.Local ? 100 : 200) + adjustedOtherPlayerCount * 50, 1000);
		}

		return timeSinceLastAutoUpdate.TotalMilliseconds > autoUpdateInterval;
	}

	protected override void Play()
	{
		// Once VLC has reached Ended, VLC is not called; the matching handler is raised directly
		// so listeners still receive the state change. Pause and Stop do the same.
		if (State == PlayerState.Ended)
		{
			MediaPlayer_OnPlaying(MediaPlayer, EventArgs.Empty);
			return;
		}

		MediaPlayer.Play();
	}

	protected override void Pause()
	{
		if (State == PlayerState.Ended)
		{
			MediaPlayer_OnPaused(MediaPlayer, EventArgs.Empty);
			return;
		}

		MediaPlayer.Pause();
	}

	protected override void Stop()
	{
		if (State == PlayerState.Ended)
		{
			MediaPlayer_OnStopped(MediaPlayer, EventArgs.Empty);
			return;
		}

		MediaPlayer.Stop();
	}

	protected override void SetMute(bool mute)
	{
		MediaPlayer.Mute = mute;
	}

	/// <summary>
	/// While playing, the rate is changed between a pause and a resume, using this class's Play and
	/// Pause.
	/// </summary>
	protected override void SetRate(double rate)
	{
		var wasPlaying = State == PlayerState.Playing;

		if (wasPlaying)
		{
			Pause();
		}

		MediaPlayer.SetRate((float)rate);

		if (wasPlaying)
		{
			Play();
		}
	}

	protected override void NextFrame()
	{
		MediaPlayer.NextFrame();
	}

	protected override void UpdateMedia(MediaMetadata media)
	{
		if (media == null)
		{
			return;
		}

		// Ended counts as playing, so media that had finished resumes playback after the switch.
		var wasPlaying = MediaPlayer.State == VLCState.Playing || MediaPlayer.State == VLCState.Ended;

		// Each step can block for up to 500 ms. The first step is completed by MediaChanged, the
		// second by the Playing handler while ChangingMedia is set, and the third by the Paused
		// handler or directly. In total this can take up to 1.5 s.
		RunAndWaitForChange(() => { using var vlcMedia = new Media(_libVLC, media.Path); MediaPlayer.Media = vlcMedia; Media = media; });
		RunAndWaitForChange(() => MediaPlayer.Play());
		RunAndWaitForChange(() =>
						{
							if (!wasPlaying)
							{
								Pause();
							}
							else
							{
								_changeMediaTcs?.TrySetResult();
							}
						});

		// With the source cleared, later VLC events find null and complete nothing.
		_changeMediaTcs = null;
		InvokeStateChanged(CommandType.MediaChanged, forceUpdate: true);
	}

	/// <summary>
	/// Blocks the calling thread in 50 ms sleeps until a handler completes the fresh source or 500
	/// ms pass. A timeout is not reported, so the caller continues either way.
	/// </summary>
	private void RunAndWaitForChange(Action action)
	{
		var start = DateTime.Now;
		_changeMediaTcs = new TaskCompletionSource();
		action();

		while (!_changeMediaTcs.Task.IsCompleted && DateTime.Now - start < TimeSpan.FromMilliseconds(500))
		{
			Thread.Sleep(50);
		}
	}

	protected override void UpdateTime(TimeSpan time)
	{
		// Refreshing the cache right after the seek makes Time show the new position without
		// waiting for TimeChanged.
		MediaPlayer.Time = (long)time.TotalMilliseconds;
		UpdateCachedValues();
		InvokeStateChanged(CommandType.Seek, forceUpdate: true);
	}

	protected override void SetDisplayText(string text, params (object Parameter, object Value)[] parameters)
	{
	}

	private void UpdateCachedValues()
	{
		// Re-invokes itself on the dispatcher, so the cached fields are only written on the UI
		// thread.
		if (!Application.Current.Dispatcher.CheckAccess())
		{
			Application.Current.Dispatcher.Invoke(UpdateCachedValues);
			return;
		}

		if (MediaPlayer == null || IsDisposed)
		{
			_cachedState = VLCState.NothingSpecial;
			_cachedTime = 0;
			_cachedFps = 0;
			_cachedMuted = false;
			_cachedMedia = null;
			_cachedScale = 0;
			_cachedWillPlay = false;
			return;
		}

		try
		{
			_cachedState = MediaPlayer.State;
			_cachedTime = MediaPlayer.Time;
			_cachedFps = MediaPlayer.Fps;
			_cachedMuted = MediaPlayer.Mute;
			_cachedMedia = MediaPlayer.Media;
			_cachedScale = MediaPlayer.Scale;
			_cachedWillPlay = MediaPlayer.WillPlay;
		}
		catch (AccessViolationException e)
		{
			LogToCache("ERROR", e.ToString());
		}
		catch (Exception e)
		{
			RLLogger.GetLogger().LogException(e, false);
		}
		finally
		{
			const string title = "CACHE UPDATE";
			LogToCache(title, $"State: {_cachedState} | Time: {_cachedTime} | FPS: {_cachedFps} | Muted: {_cachedMuted} | Media: {_cachedMedia?.Mrl ?? "N/A"}");
		}
	}

	private async Task<bool> OptimizeVideoDisplayWithDpiAsync()
	{
		// Passes the Scale command type, the synchronous scaler and 5000 to
		// InvokeAndWaitForCommand.
		return await InvokeAndWaitForCommand(CommandType.Scale, OptimizeVideoDisplayWithDpi, 5000);
	}

	/// <summary>
	/// Example: a control video width of 1270 and a file width of 1920 give (1270 + 6 + 4) / 1920 ≈
	/// 0.667. Any early return leaves optimalScale at 0, which the finally block still applies
	/// after clamping to 0–10; in LibVLC a scale of 0 fits the video to the window.
	/// </summary>
	private void OptimizeVideoDisplayWithDpi()
	{
		var optimalScale = 0f;

		try
		{
			if (MediaPlayer == null)
			{
				return;
			}

			if (_cachedMedia == null)
			{
				return;
			}

			if (_cachedState is VLCState.NothingSpecial or VLCState.Stopped or VLCState.Error)
			{
				return;
			}

			if (!_cachedWillPlay)
			{
				return;
			}

			if (Media.VideoFileInfo == null || Media.VideoFileInfo.Width == 0 || Media.VideoFileInfo.Height == 0)
			{
				return;
			}

			var sizingInfo = WindowCapture.GetSizingInfo(Control);

			if (sizingInfo == null)
			{
				return;
			}

			// Only the third element of the sizing tuple, the video width, is used.
			var (_, _, videoWidth, _, _, _) = sizingInfo.Value;

			if (videoWidth == 0)
			{
				return;
			}

			var baseScale = (videoWidth + 6 + 4) / (float)Media.VideoFileInfo.Width;
			optimalScale = baseScale;
		}
		catch (Exception e)
		{
			LogToCache("Error in OptimizeVideoDisplayWithDpi", e.ToString());
		}
		finally
		{
			const string title = "VIDEO SIZE CHANGED";

			InvokeStateChanged(CommandType.Scale, forceUpdate: true);
			optimalScale = Math.Clamp(optimalScale, 0, 10);

			LogToCache(title, $"Scale: {_cachedScale} -> {optimalScale}");

			MediaPlayer.Scale = optimalScale;
		}
	}

	#region MediaPlayer properties

	/// <summary>
	/// The toolkit generates a MediaPlayer property with change notification from this field. The
	/// rest of the class uses that property, while the constructor writes the field.
	/// </summary>
	[ObservableProperty]
	public MediaPlayer _mediaPlayer;

	#endregion

	#region Media player implementation

	private readonly LibVLC _libVLC;
	private VLCState _cachedState;
	private long _cachedTime;
	private double _cachedFps;
	private bool _cachedMuted;
	private Media _cachedMedia;
	private float _cachedScale;
	private bool _cachedWillPlay;
	/// <summary>
	/// Shared between UpdateMedia and the event handlers. It is null outside a media change, so the
	/// handlers' conditional completions do nothing then.
	/// </summary>
	private TaskCompletionSource _changeMediaTcs;

	/// <summary>
	/// Ignored during a media change. While playing, only the cache is refreshed; a Seek state
	/// change is raised when time moves in any other state, for example after a frame step.
	/// </summary>
	private void MediaPlayer_TimeChanged(object sender, MediaPlayerTimeChangedEventArgs e)
	{
		if (ChangingMedia)
		{
			return;
		}

		UpdateCachedValues();

		if (Initialising || State == PlayerState.Playing)
		{
			return;
		}

		InvokeStateChanged(CommandType.Seek, forceUpdate: true);
	}

	private void MediaPlayer_Buffering(object sender, MediaPlayerBufferingEventArgs e)
	{
		InvokeBufferingChanged(e.Cache);
	}

	/// <summary>
	/// During a media change, Playing and Paused only release the waiting step and skip the refresh
	/// and notifications; UpdateMedia raises a single MediaChanged afterwards.
	/// </summary>
	private void MediaPlayer_OnPlaying(object sender, EventArgs e)
	{
		if (ChangingMedia)
		{
			_changeMediaTcs?.TrySetResult();
			return;
		}

		UpdateCachedValues();
		InvokeStateChanged(CommandType.Play, forceUpdate: true);
		InvokeStatePolled();
	}

	private void MediaPlayer_OnPaused(object sender, EventArgs e)
	{
		if (ChangingMedia)
		{
			_changeMediaTcs?.TrySetResult();
			return;
		}

		UpdateCachedValues();
		InvokeStateChanged(CommandType.Pause, forceUpdate: true);
		InvokeStatePolled();
	}

	private void MediaPlayer_OnStopped(object sender, EventArgs e)
	{
		UpdateCachedValues();
		InvokeStateChanged(CommandType.Stop, forceUpdate: true);
		InvokeStatePolled();
	}

	private void MediaPlayer_OnMediaChanged(object sender, MediaPlayerMediaChangedEventArgs e)
	{
		_changeMediaTcs?.TrySetResult();
	}

	private void MediaPlayer_OnEndReached(object sender, EventArgs e)
	{
		UpdateCachedValues();
		InvokeStateEnded();
	}

	private async void MediaPlayer_OnSizeChanged(object sender, SizeChangedEventArgs e)
	{
		await OptimizeVideoDisplayWithDpiAsync();
	}

	/// <summary>
	/// Stop errors are only logged, so teardown continues. The player is stopped and the process
	/// waits 200 ms before the handlers are removed. Handlers are removed before Dispose, so no VLC
	/// event reaches a disposed player.
	/// </summary>
	protected override void DisposeMediaPlayer()
	{
		try
		{
			MediaPlayer.Mute = true;
			MediaPlayer.Stop();
		}
		catch (Exception e)
		{
			RLLogger.GetLogger().LogException(e, false);
		}

		Thread.Sleep(200);

		Control.SizeChanged -= MediaPlayer_OnSizeChanged;
		MediaPlayer.TimeChanged -= MediaPlayer_TimeChanged;
		MediaPlayer.Buffering -= MediaPlayer_Buffering;
		MediaPlayer.Playing -= MediaPlayer_OnPlaying;
		MediaPlayer.Paused -= MediaPlayer_OnPaused;
		MediaPlayer.Stopped -= MediaPlayer_OnStopped;
		MediaPlayer.MediaChanged -= MediaPlayer_OnMediaChanged;
		MediaPlayer.EndReached -= MediaPlayer_OnEndReached;

		// WPF windows must be closed on their dispatcher thread.
		Application.Current.Dispatcher.Invoke(CleanupWindows);

		MediaPlayer.Dispose();
		base.DisposeMediaPlayer();
	}

	/// <summary>
	/// Copies the windows into a list before searching. Closes the window whose view model holds
	/// this player, and a hidden window whose desired size equals the control's actual size, each
	/// only if one is found.
	/// </summary>
	private void CleanupWindows()
	{
		var windows = new List<Window>();

		foreach (Window window in Application.Current.Windows)
		{
			windows.Add(window);
		}

		var vlcVideoWindow = windows.FirstOrDefault(x => x.DataContext is IVideoPlayerViewModel iVideoPlayerViewModel && iVideoPlayerViewModel.MediaPlayer == this);
		var expandedVlcVideoWindow = windows.FirstOrDefault(x => x.Visibility == Visibility.Hidden && x.DesiredSize.Width == Control.ActualWidth && x.DesiredSize.Height == Control.ActualHeight);

		vlcVideoWindow?.Close();

		if (expandedVlcVideoWindow == null)
		{
			return;
		}

		expandedVlcVideoWindow.Close();
	}

	#endregion
}
