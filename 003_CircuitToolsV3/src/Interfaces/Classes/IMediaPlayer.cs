/*
 * Defines a disposable video player driven by a view model. Setup takes two calls:
 * InitialiseAsync, which receives the view model, and OnInitialisedAsync. Async playback commands
 * each return a bool. Buffering, state changes, end of media and restart requests arrive through
 * events.
 */
#region Using Directives

using System;
using System.Threading.Tasks;
using System.Windows;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Interfaces.ViewModels;

#endregion

namespace CircuitToolsV3.Interfaces.Classes
{
	public interface IMediaPlayer : IDisposable
	{
		PlayerState State { get; }
		long Time { get; }
		long ActualTime { get; }
		/// <summary>
		/// Takes milliseconds as a double, while Time and ActualTime are reported as long.
		/// </summary>
		void SetTimeImmediate(double timeMilliseconds);
		double Fps { get; }
		bool Muted { get; }
		MediaMetadata Media { get; }
		DateTime LastSeekTime { get; }
		TimeSpan AutoUpdateInterval { get; }
		FrameworkElement Control { get; set; }
		event EventHandler<double> Buffering;
		event EventHandler<PlayerState> StateChanged;
		event EventHandler<EventArgs> EndReached;
		event EventHandler<EventArgs> RestartRequested;
		Task InitialiseAsync(IVideoPlayerViewModel iVideoPlayerViewModel);
		Task OnInitialisedAsync(bool isFullScreenVideoPlayer = false);
		Task<bool> PlayAsync();
		Task<bool> PauseAsync();
		Task<bool> StopAsync();
		Task<bool> SetMuteAsync(bool mute);
		Task<bool> SetRateAsync(double rate);
		Task<bool> NextFrameAsync();
		/// <summary>
		/// Takes the text plus any number of parameter and value pairs passed as tuples.
		/// </summary>
		Task<bool> SetDisplayTextAsync(string text, params (object Parameter, object Value)[] parameters);
		void SetTime(double timeMilliseconds);
		bool ShouldAutoUpdateFrame(bool isControllingPlayer, int playerCount, SessionMode sessionMode, TimeSpan timeSinceLastSeek, TimeSpan timeSinceLastAutoUpdate);
		Task AutoUpdateFrameAsync(DateTime eventTime);
		Task SetMediaAsync(MediaMetadata media);
	}
}
