/*
 * Handles mouse and command input on the panel that shows recorded lap videos. A left mouse press
 * records the player's current state, unless it is the second press of a double click. The
 * matching release takes one of three paths: it focuses a floating tool window under the pointer,
 * opens the full-screen dialog when it is the second click within the system double-click time,
 * or, on a first click, requests an ideal lap for an empty placeholder or toggles play and pause.
 * A flag and a one-slot semaphore make sure only one full-screen dialog opens at a time. The
 * command handlers send messages that restore the default UI state or open the export window.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using LibVLCSharp.WPF;
using Melmevo.Utilities;
using MessageBox = System.Windows.MessageBox;
using ContextMenu = System.Windows.Controls.ContextMenu;

namespace CircuitToolsV3.Implementations.Views;

/// <summary>
/// Interaction logic for VideoView.xaml
/// </summary>
public partial class VideoView
{
    public static readonly RoutedCommand FullScreenCommand = new();
    public static readonly RoutedCommand ManualIdealLapCommand = new();
    public static readonly RoutedCommand ManualMultiIdealLapCommand = new();
    public static readonly RoutedCommand ExportVideoCommand = new();

    /// <summary>
    /// Time of the last single click; MinValue means no click is pending, so the next click can
    /// never count as the second half of a double click.
    /// </summary>
    private DateTime _lastClickTime = DateTime.MinValue;
    /// <summary>
    /// The system double-click interval is read once at construction, so a later change to the
    /// Windows setting is not picked up by this instance.
    /// </summary>
    private readonly TimeSpan _doubleClickTime = TimeSpan.FromMilliseconds(SystemInformation.DoubleClickTime);

    /// <summary>
    /// This flag and the semaphore together stop a fast third click from opening a second
    /// full-screen dialog while the first is still open.
    /// </summary>
    private bool _isFullScreenOperationInProgress;
    private FullScreenVideoView? _fullScreenVideoView;
    private readonly SemaphoreSlim _fullScreenSemaphore = new(1, 1);
    /// <summary>
    /// State captured on the first press of a double click, before that click's release toggles
    /// play and pause; the full-screen view is created with it. For example, if the video is
    /// Playing, the first release pauses it, the second press is skipped, and full screen opens
    /// with Playing.
    /// </summary>
    private Enums.PlayerState _desiredPlayState;

    public VideoView()
    {
        InitializeComponent();
        // The view model is resolved from the service container here rather than inherited from
        // the parent element.
        DataContext = IServiceHelper.GetService<IVideoViewModel>();
    }

    [SuppressMessage("ReSharper", "UnusedParameter.Local")]
    private void VideoView_OnLoaded(object sender, RoutedEventArgs routedEventArgs)
    {
        // Only acts when the loaded element is a LibVLC video view bound to a player view model;
        // otherwise the audio language message is not sent.
        if (routedEventArgs.OriginalSource is not LibVLCSharp.WPF.VideoView videoView || videoView.DataContext is not IVideoPlayerViewModel ivmVideoPlayerViewModel)
        {
            return;
        }

        IServiceHelper.Send(VideoPlayerMessage.Create(ivmVideoPlayerViewModel, videoView));
    }

    [SuppressMessage("ReSharper", "UnusedParameter.Local")]
    private void VideoView_OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only left-button presses on an inner Grid whose parent Grid is bound to a player are
        // handled.
        if (e.OriginalSource is not Grid { Parent: Grid { DataContext: IVideoPlayerViewModel ivmVideoPlayerViewModel } } || e.ChangedButton != MouseButton.Left)
        {
            return;
        }

        if (ivmVideoPlayerViewModel.MediaPlayer is null)
        {
            return;
        }

        // The second press of a double click returns here, so the state captured on the first
        // press is kept.
        if (DateTime.Now - _lastClickTime < _doubleClickTime)
        {
            return;
        }   

        _desiredPlayState = ivmVideoPlayerViewModel.MediaPlayer.State;
    }

    [SuppressMessage("ReSharper", "UnusedParameter.Local")]
    private async void VideoView_OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not Grid { Parent: Grid { DataContext: IVideoPlayerViewModel ivmVideoPlayerViewModel } } || e.ChangedButton != MouseButton.Left)
        {
            return;
        }

        // The pointer is converted to screen coordinates so it can be hit-tested against every
        // other open window.
        System.Windows.Point mouseScreenPosition = PointToScreen(Mouse.GetPosition(this));
        Window? windowUnderMouse = null;
        foreach (Window window in System.Windows.Application.Current.Windows)
        {
            // Skips the main window, windows bound to a player view model, and windows whose
            // DataContext is not an ObservableRecipient.
            if (window == System.Windows.Application.Current.MainWindow || window.DataContext is IVideoPlayerViewModel || window.DataContext is not ObservableRecipient)
            {
                continue;
            }

            System.Windows.Point positionInWindow = window.PointFromScreen(mouseScreenPosition);
            if (new Rect(0, 0, window.ActualWidth, window.ActualHeight).Contains(positionInWindow))
            {
                windowUnderMouse = window;
                break;
            }
        }

        // A click that lands over another window only brings that window forward and does not
        // play, pause or open full screen.
        if (windowUnderMouse is not null)
        {
            windowUnderMouse.Focus();
            return;
        }

        DateTime currentTime = DateTime.Now;

        if (currentTime - _lastClickTime <= _doubleClickTime)
        {
            // WaitAsync(0) returns false at once if the semaphore is already held, so a competing
            // click is dropped instead of queued.
            if (_isFullScreenOperationInProgress || !await _fullScreenSemaphore.WaitAsync(0))
            {
                return;
            }

            try
            {
                _isFullScreenOperationInProgress = true;
                e.Handled = true;
                
                // The video is paused through the service before the full-screen dialog takes
                // over.
                await IServiceHelper.GetService<IVideoService>().HandleChangePlayerState(PlayerStateChangeMessage.Create(Enums.PlayerState.Paused));

                // Resetting the time means a third quick click starts a new pair instead of
                // counting as another double click.
                _lastClickTime = DateTime.MinValue;
                IVideoPlayerViewModel fullScreenVideoPlayerViewModel = ivmVideoPlayerViewModel.ToFullScreenVideoPlayerViewModel();
                if (DataContext is IVideoViewModel videoViewModel)
                {
                    videoViewModel.FullScreenWindowVideoPlayer = fullScreenVideoPlayerViewModel;
                }

                _fullScreenVideoView = new FullScreenVideoView(_desiredPlayState);
                // ShowDialog blocks until the full-screen window closes, and the field is then
                // cleared.
                _fullScreenVideoView.ShowDialog();
                _fullScreenVideoView = null;
            }
            finally
            {
                _isFullScreenOperationInProgress = false;
                _fullScreenSemaphore.Release();
            }
        }
        else
        {
            _lastClickTime = currentTime;
            if (_lastClickTime == currentTime)
            {
                // An empty ideal-lap placeholder needs three things: a key ending in the |Ideal
                // token, a current file path that contains the placeholder path, and
                // auto-generation switched off. When all hold, the click asks for that session's
                // ideal lap instead of toggling playback.
                if (ivmVideoPlayerViewModel.Key.EndsWithToken(@"|Ideal", StringComparison.InvariantCultureIgnoreCase)
                    && ivmVideoPlayerViewModel.MediaFiles[ivmVideoPlayerViewModel.CurrentFile].Path.Contains(ChannelNameResolver.IdealPlaceholderPath, StringComparison.InvariantCulture)
                    && IsIdealLapAutoGenerationOff())
                {
                    ISessionModel? sessionModel = IServiceHelper.GetService<ISessionService>().GetSessionModelAndLapModelMatchingKey(ivmVideoPlayerViewModel.Key).Item1;
                    if (sessionModel is null)
                    {
                        return;
                    }

                    // The session is identified by its index in the session list.
                    IServiceHelper.Send(SessionSelectedMessage.Create(IServiceHelper.GetService<ISessionsModel>().SessionModels.IndexOf(sessionModel)));
                    return;
                }

                // The multi-lap placeholder needs the path to equal the placeholder exactly, and
                // it needs at least two sessions.
                if (ivmVideoPlayerViewModel.Key.EndsWithToken(@"|Multi", StringComparison.InvariantCultureIgnoreCase)
                    && ivmVideoPlayerViewModel.MediaFiles[ivmVideoPlayerViewModel.CurrentFile].Path.Equals(ChannelNameResolver.IdealPlaceholderPath, StringComparison.InvariantCulture)
                    && IsMultiLapAutoGenerationOff())
                {
                    IServiceHelper.Send(SessionSelectedMessage.Create(null));
                    return;
                }

                Enums.PlayerState newPlayState = ivmVideoPlayerViewModel.State == Enums.PlayerState.Playing ? Enums.PlayerState.Paused : Enums.PlayerState.Playing;

                IServiceHelper.Send(PlayerStateChangeMessage.Create(newPlayState));

                if (newPlayState == Enums.PlayerState.Paused)
                {
                    IServiceHelper.Send(SyncTokenMessage.Create(nameof(VideoView), true));
                }
            }
        }

        // After a short delay, focus is handed back to the main window.
        e.Handled = true;
        await Task.Delay(500);
        System.Windows.Application.Current.MainWindow?.Focus();
    }

    /// <summary>
    /// True only when auto-generation is disabled, session mode is Laps and at least one session
    /// exists.
    /// </summary>
    private static bool IsIdealLapAutoGenerationOff() => !IServiceHelper.GetService<IGeneralSettingsModel>().AutogenerateIdealLap &&
                                                         IServiceHelper.GetService<IGeneralSettingsModel>().SessionMode is Enums.SessionMode.Laps &&
                                                         IServiceHelper.GetService<ISessionsModel>().SessionModels.Count > 0;

    /// <summary>
    /// Same as the ideal check, but it requires at least two sessions.
    /// </summary>
    private static bool IsMultiLapAutoGenerationOff() => !IServiceHelper.GetService<IGeneralSettingsModel>().AutogenerateIdealLap &&
                                                         IServiceHelper.GetService<IGeneralSettingsModel>().SessionMode is Enums.SessionMode.Laps &&
                                                         IServiceHelper.GetService<ISessionsModel>().SessionModels.Count > 1;

    private async void FullScreen_OnExecuted(object sender, ExecutedRoutedEventArgs executedRoutedEventArgs)
    {
        try
        {
            // The context menu is closed first so it does not stay open over the restored layout.
            if (sender is ContextMenu contextMenu)
            {
                contextMenu.IsOpen = false;
            }
            
            IServiceHelper.Send(ViewFullScreenMessage.Create(Enums.Views.Video, true));
            await Task.Delay(100);

            System.Windows.Application.Current.MainWindow?.Focus();
        }
        catch (Exception exception)
        {
            // Exceptions are logged here because this handler is async void and has no caller to
            // receive them.
            RLLogger.GetLogger().LogException(exception, false);
        }
    }

    private void FullScreenVideoView_OnLoaded(object sender, ExecutedRoutedEventArgs e)
    {
        e.Handled = true;

        // The player key comes from the context menu's DataContext; any other sender gives a null
        // key.
        string? playerKey = (sender as ContextMenu)?.DataContext is not IVideoPlayerViewModel ivmVideoPlayerViewModel ? null : ivmVideoPlayerViewModel.Key;
        string? filePath = playerKey.GetPathOfDataSourceMatchingKey();

        // With no data source matching the key, no export window is opened.
        if (filePath is null)
        {
            return;
        }

        IServiceHelper.Send(OpenExportWindowMessage.Create(playerKey!, filePath));
    }
}
