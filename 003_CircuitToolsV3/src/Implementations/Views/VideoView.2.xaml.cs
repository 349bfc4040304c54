/*
 * Hosts the video players, passes each loaded player and its view on to the rest of the
 * application, and turns left clicks on a player surface into actions. Mouse-down records the
 * player's state before the click acts. Mouse-up treats a second click within the system
 * double-click time as a request for a modal full-screen window opened with that recorded state. A
 * single click either starts manual ideal-lap generation from a placeholder video or toggles
 * playback, and _lastClickTime links the two handlers. A semaphore and a flag keep only one
 * full-screen window open at a time, while command handlers cover full screen from the menu, tab
 * closing and checkable menu items.
 */
#nullable enable
using System.Windows;
using System.Windows.Input;
using ActiproSoftware.Windows.Controls.Ribbon.Input;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using LibVLCSharp.WPF;
using Microsoft.Extensions.DependencyInjection;
using Melmevo.Utilities;
using Melmevo.Utilities.Win;
using System.Windows.Controls;
using System.Windows.Interop;
using CircuitToolsV3.Interfaces.Enums;
using CommunityToolkit.Mvvm.ComponentModel;
using Melmevo.WPF.Utilities;

namespace CircuitToolsV3.Implementations.Views;

/// <summary>
/// Interaction logic for VideoView.xaml
/// </summary>
public partial class VideoView : UserControl
{
    #region Public Commands

    /// <summary>
    /// The full screen command
    /// </summary>
    public static readonly RoutedCommand FullScreenCommand = new RoutedCommand();

    /// <summary>
    /// The create manual ideal lap command
    /// </summary>
    public static readonly RoutedCommand ManualIdealLapCommand = new RoutedCommand();

    /// <summary>
    /// The create manual multi-session ideal lap command
    /// </summary>
    public static readonly RoutedCommand ManualMultiIdealLapCommand = new RoutedCommand();

    /// <summary>
    /// The export video (overlay) command. For internal use only.
    /// </summary>
    public static readonly RoutedCommand ExportVideoCommand = new RoutedCommand();

    /// <summary>
    /// The video display text command. For internal use only.
    /// </summary>
    public static readonly RoutedCommand VideoDisplayTextCommand = new RoutedCommand();

    #endregion

    #region Private Variables

    /// <summary>
    /// Tracks if a full-screen operation is currently in progress.
    /// </summary>
    private bool _isFullScreenOperationInProgress;

    /// <summary>
    /// Track the last click time to detect double-clicks.
    /// </summary>
    private DateTime _lastClickTime = DateTime.MinValue;

    /// <summary>
    /// The time limit for considering two clicks as a double-click.
    /// </summary>
    private readonly TimeSpan _doubleClickTime = TimeSpan.FromMilliseconds(System.Windows.Forms.SystemInformation.DoubleClickTime);

    /// <summary>
    /// Reference to full-screen window.
    /// </summary>
    private FullScreenVideoView? _fullScreenVideoView;

    /// <summary>
    /// Semaphore to prevent race conditions when accessing full-screen functionality.
    /// </summary>
    private readonly SemaphoreSlim _fullScreenSemaphore = new SemaphoreSlim(1, 1);

    /// <summary>
    /// The stored play state
    /// </summary>
    private PlayerState _desiredPlayState;

    #endregion

    #region Constructors

    /// <summary>Initializes a new instance of the <see cref="VideoView"/> class.</summary>
    public VideoView()
    {
        InitializeComponent();

        DataContext = IServiceHelper.GetService<IVideoViewModel>();
    }

    #endregion

    #region Event Handlers

    /// <summary>
    /// Handles the loaded event of a video player control.
    /// </summary>
    /// <param name="sender">
    /// The sender.
    /// </param>
    /// <param name="routedEventArgs">
    /// The routed event args.
    /// </param>
    private void OnVideoPlayerLoaded(object sender, RoutedEventArgs routedEventArgs)
    {
        // Only a LibVLC video control whose data context is a player view model is passed on;
        // loaded events bubbling up from other elements are ignored.
        if (routedEventArgs.OriginalSource is not LibVLCSharp.WPF.VideoView { DataContext: IVideoPlayerViewModel videoPlayerViewModel } videoView)
        {
            return;
        }

        // Sends the player view model together with the control it is shown in, so receivers get
        // both in one message.
        IServiceHelper.Send(VideoPlayerMessage.Create(videoPlayerViewModel, videoView));
    }

    /// <summary>
    /// Handles the preview mouse down event, storing the player state before the click is processed.
    /// </summary>
    /// <param name="sender">
    /// The sender.
    /// </param>
    /// <param name="e">
    /// The e.
    /// </param>
    private void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // As in OnMouseUp, only left-button presses on a Grid nested directly in a Grid whose data
        // context is a player view model count as clicks on a player.
        if (e.OriginalSource is not Grid { Parent: Grid grid } ||
            grid.DataContext is not IVideoPlayerViewModel videoPlayerViewModel ||
            e.ChangedButton != MouseButton.Left)
        {
            return;
        }

        // With no media player there is no state to record.
        if (videoPlayerViewModel.MediaPlayer is null)
        {
            return;
        }

        // Skip if double-click
        if (DateTime.Now - _lastClickTime < _doubleClickTime)
        {
            return;
        }

        // This is recorded before OnMouseUp toggles playback, and the second press of a
        // double-click returns above so it cannot overwrite it. Example: with a 500 ms
        // double-click time, a click at 0 ms on a playing video records Playing and its mouse-up
        // pauses. A second press at 300 ms is skipped, so the full-screen window still opens with
        // Playing.
        _desiredPlayState = videoPlayerViewModel.MediaPlayer.State;
    }

    /// <summary>
    /// Handles the mouse up event: a single click toggles playback, a double-click opens the full screen view.
    /// </summary>
    /// <param name="sender">
    /// The sender.
    /// </param>
    /// <param name="e">
    /// The e.
    /// </param>
    private async void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        // The whole body is wrapped so any exception, including one raised after an await, is
        // logged rather than escaping this async void handler.
        try
        {
            if (e.OriginalSource is not Grid { Parent: Grid grid } ||
                grid.DataContext is not IVideoPlayerViewModel videoPlayerViewModel ||
                e.ChangedButton != MouseButton.Left)
            {
                return;
            }

            // Get the screen position of the click
            var clickPosition = PointToScreen(Mouse.GetPosition(this));

            // Only focus the main window if we're not on another window (e.g. settings window)
            Window? windowContainingClick = null;
            // Looks for another view-model-backed window, such as the settings window, whose
            // bounds contain the click's screen position; the main window and video windows are
            // never chosen.
            foreach (Window window in Application.Current.Windows)
            {
                // Skip the main window and other video windows
                if (window == Application.Current.MainWindow ||
                    window.DataContext is IVideoPlayerViewModel)
                {
                    continue;
                }

                // Only consider windows backed by a view model
                if (window.DataContext is ObservableRecipient)
                {
                    var windowBounds = new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight);
                    if (windowBounds.Contains(clickPosition))
                    {
                        windowContainingClick = window;
                        break;
                    }
                }
            }

            // Focusing the window under the click and returning leaves play state, click timing
            // and main-window focus untouched.
            if (windowContainingClick is not null)
            {
                windowContainingClick.Focus();
                return;
            }

            var currentTime = DateTime.Now;

            // A second click within the double-click time opens the full screen view
            if (currentTime - _lastClickTime <= _doubleClickTime)
            {
                // The flag and a zero-timeout semaphore wait both reject a double-click while a
                // full-screen window is open; WaitAsync(0) returns false at once instead of
                // queueing.
                if (_isFullScreenOperationInProgress)
                {
                    return;
                }

                // True if we can enter now
                if (!await _fullScreenSemaphore.WaitAsync(0))
                {
                    return;
                }

                try
                {
                    _isFullScreenOperationInProgress = true;
                    // Pauses the players before the full-screen window takes over, and the click
                    // time is reset so a third click is not taken as another double-click.
                    IServiceHelper.Send(PlayerStateChangedMessage.Create(PlayerState.Paused));
                    //reset the last click time
                    _lastClickTime = DateTime.MinValue;

                    var fullScreenVideoPlayerViewModel = videoPlayerViewModel.ToFullScreenVideoPlayerViewModel();
                    //pass this through to other windows
                    var videoViewModel = DataContext as IVideoViewModel;
                    // When DataContext is not an IVideoViewModel, the full-screen player is
                    // created but not stored anywhere.
                    if (videoViewModel is not null)
                    {
                        videoViewModel.FullScreenWindowVideoPlayer = fullScreenVideoPlayerViewModel;
                    }

                    // Show the full-screen window modally
                    _fullScreenVideoView = new FullScreenVideoView(_desiredPlayState);
                    // ShowDialog blocks this handler until the full-screen window closes, so the
                    // finally block releases the semaphore only then, or straight away if opening
                    // throws.
                    _fullScreenVideoView.ShowDialog();
                    _fullScreenVideoView = null;
                }
                finally
                {
                    _isFullScreenOperationInProgress = false;
                    _fullScreenSemaphore.Release(); // Allow the next left double-click operation
                }
            }
            else
            {
                // A single click starts a new double-click window from this moment.
                _lastClickTime = currentTime;
                //check that the last click time hasn't changed from another thread due to a double-click
                if (_lastClickTime == currentTime)
                {
                    // Handle generation of Manual Ideal Lap (via click on the ideal lap placeholder video)
                    if (videoPlayerViewModel.Key.EndsWithToken("|Ideal", StringComparison.InvariantCultureIgnoreCase) &&
                        videoPlayerViewModel.MediaFiles[videoPlayerViewModel.CurrentFile].Path.Contains(ChannelNameResolver.IdealPlaceholderPath, StringComparison.InvariantCulture) &&
                        CanGenerateManualIdealLap())
                    {
                        // Reached when the key ends with the |Ideal token, the current file's path
                        // contains the placeholder path and CanGenerateManualIdealLap holds. The
                        // session owning this key is found and its index among the loaded sessions
                        // is sent as the selection.
                        var sessionModelAndLapModel = IServiceHelper.GetService<ISessionService>().GetSessionModelAndLapModelMatchingKey(videoPlayerViewModel.Key);
                        if (sessionModelAndLapModel.Item1 is null)
                        {
                            // With no matching session nothing is sent, and the click neither
                            // toggles playback nor refocuses the main window.
                            return;
                        }

                        IServiceHelper.Send(SessionSelectedMessage.Create(IServiceHelper.GetService<ISessionsModel>().SessionModels.IndexOf(sessionModelAndLapModel.Item1)));
                        return;
                    }

                    // Handle generation of Manual Multi-Session Ideal Lap (via click on the ideal lap placeholder video)
                    if (videoPlayerViewModel.Key.EndsWithToken("|Multi", StringComparison.InvariantCultureIgnoreCase) &&
                        videoPlayerViewModel.MediaFiles[videoPlayerViewModel.CurrentFile].Path.Equals(ChannelNameResolver.IdealPlaceholderPath, StringComparison.InvariantCulture) &&
                        CanGenerateManualMultiIdealLap())
                    {
                        // The multi-session case needs the current path to equal the placeholder
                        // path exactly, and sends a null index because it spans sessions rather
                        // than one.
                        IServiceHelper.Send(SessionSelectedMessage.Create(null));
                        return;
                    }

                    // standard click behaviour to play/pause the video
                    var desiredPlayState = videoPlayerViewModel.State == PlayerState.Playing ? PlayerState.Paused : PlayerState.Playing;
                    // Only Playing becomes Paused; any other state, such as Paused or Stopped,
                    // becomes Playing.
                    IServiceHelper.Send(PlayerStateChangedMessage.Create(desiredPlayState));
                    // Synchronise the other views when pausing
                    if (desiredPlayState == PlayerState.Paused)
                    {
                        IServiceHelper.Send(SyncTokenMessage.Create("VideoView", true));
                    }
                }
            }

            // Wait 0.5 seconds without blocking the main thread
            await Task.Delay(500);

            // Determine focus
            e.Handled = true;
            // Runs half a second after both the single-click and double-click paths and hands
            // focus back to the main window; the early returns above skip it.
            Application.Current.MainWindow?.Focus();
        }
        catch (Exception ex)
        {
            RLLogger.GetLogger().LogException(ex, false);
        }
    }

    /// <summary>
    /// Example: with auto-generation off, ideal lap mode set and one session loaded this returns
    /// true; turning auto-generation on makes it false whatever the session count.
    /// </summary>
    private static bool CanGenerateManualIdealLap()
    {
        // A manual "Ideal Lap" can be generated when auto-generation is off, ideal lap mode is active and at least one session is loaded.
        return (!IServiceHelper.GetService<IGeneralSettingsModel>().AutogenerateIdealLap
                && IServiceHelper.GetService<IGeneralSettingsModel>().SessionMode == SessionModes.IdealLap
                && IServiceHelper.GetService<ISessionsModel>().SessionModels.Count > 0);
    }

    /// <summary>
    /// Differs from CanGenerateManualIdealLap only in needing two or more sessions, so with one
    /// session loaded a click on the multi placeholder falls through to toggling playback.
    /// </summary>
    private static bool CanGenerateManualMultiIdealLap()
    {

        // A manual "Multi-Session Ideal Lap" can be generated when auto-generation is off, ideal lap mode is active and more than one session is loaded.
        return (!IServiceHelper.GetService<IGeneralSettingsModel>().AutogenerateIdealLap
                && IServiceHelper.GetService<IGeneralSettingsModel>().SessionMode == SessionModes.IdealLap
                && IServiceHelper.GetService<ISessionsModel>().SessionModels.Count > 1);
    }

    /// <summary>
    /// Handles the full screen command.
    /// </summary>
    /// <param name="sender">
    /// The sender.
    /// </param>
    /// <param name="executedRoutedEventArgs">
    /// The executed routed event args.
    /// </param>
    private async void OnFullScreenCommandExecuted(object sender, ExecutedRoutedEventArgs executedRoutedEventArgs)
    {
        try
        {
            // Close the context menu
            if (sender is ContextMenu contextMenu)
            {
                // The menu is closed before the workspace is rearranged for full screen.
                contextMenu.IsOpen = false;
            }

            // Hide workspace controls before switching to full screen
            IServiceHelper.Send(ViewFullScreenMessage.Create(Enums.Views.Video, true));

            // Wait for the workspace control spin down to complete.
            await Task.Delay(100);

            // Focus returns to the main window only after the 100 ms pause.
            Application.Current.MainWindow?.Focus();
        }
        catch (Exception ex)
        {
            RLLogger.GetLogger().LogException(ex, false);
        }
    }

    /// <summary>
    /// Handles the close tab command.
    /// </summary>
    /// <param name="sender">
    /// The sender.
    /// </param>
    /// <param name="executedRoutedEventArgs">
    /// The executed routed event args.
    /// </param>
    private void OnCloseTabCommandExecuted(object sender, ExecutedRoutedEventArgs executedRoutedEventArgs)
    {
        // Do not close the video, but deselect its tab containing the video player
        if (sender is ContextMenu { DataContext: IVideoPlayerViewModel videoPlayerViewModel })
        {
            // A context menu bound to a player supplies that player's key; any other sender
            // results in a null key.
            IServiceHelper.Send(LapKeyMessage.Create(videoPlayerViewModel.Key));
        }
        else //Occurs when closing the very last video in the Video View
        {
            IServiceHelper.Send(LapKeyMessage.Create(null));
        }

        // Marking the command handled stops it routing any further.
        executedRoutedEventArgs.Handled = true;
    }

    #endregion

    /// <summary>
    /// Parameters that are not ICheckableCommandParameter are ignored. A null IsChecked stays null,
    /// so only true and false swap.
    /// </summary>
    private void OnCheckableCommandExecuted(object sender, ExecutedRoutedEventArgs executedRoutedEventArgs)
    {
        // The checkboxed menu command
        if (executedRoutedEventArgs.Parameter is not ICheckableCommandParameter parameter)
        {
            return;
        }

        // Toggle the control's checked state. The toggle will be reflected in both the
        // returned command parameter instance as well as in the bound control.
        parameter.IsChecked = parameter.IsChecked is not null ? !parameter.IsChecked : null;

        // Indicate that the command has been handled
        parameter.Handled = true;
    }
}
