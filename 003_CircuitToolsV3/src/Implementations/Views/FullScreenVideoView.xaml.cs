/*
 * Full-screen playback of one lap's video. VideoView pauses the players, puts a full-screen copy
 * of the clicked player on the video view model (FullScreenWindowVideoPlayer) and shows this
 * window with the state the player had before the double click. On load the copy gets its own
 * media player and returns to that state; closing the window destroys it.
 */
using System.Windows;
using System.Windows.Input;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.ViewModels;

namespace CircuitToolsV3.Implementations.Views;

public partial class FullScreenVideoView : Window
{
    private readonly PlayerState desiredPlayState;
    private readonly IVideoViewModel videoViewModel;

    public FullScreenVideoView(PlayerState desiredPlayState)
    {
        this.desiredPlayState = desiredPlayState;
        videoViewModel = IServiceHelper.GetService<IVideoViewModel>();
        Owner = Application.Current.MainWindow;
        InitializeComponent();
        DataContext = videoViewModel.FullScreenWindowVideoPlayer;
    }

    /// <summary>
    /// The player's media player is created for this window's video view the same way as for the
    /// pane's tiles (the handler finds the lap from the key without its "|Full" suffix).
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is not IVideoPlayerViewModel player)
        {
            return;
        }

        IServiceHelper.Send(VideoPlayerMessage.Create(player, PlayerView));

        // The media player is created on the dispatcher; wait for it (up to 2 s) before restoring the state.
        for (var attempt = 0; attempt < 80 && player.MediaPlayer is null; attempt++)
        {
            await Task.Delay(25);
        }

        if (player.MediaPlayer is not null && desiredPlayState == PlayerState.Playing)
        {
            await player.ManagePlayerStateChangeAsync(PlayerState.Playing);
        }
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        if (DataContext is IVideoPlayerViewModel player)
        {
            player.Destroy();
        }

        videoViewModel.FullScreenWindowVideoPlayer = null;
        DataContext = null;
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
        }
    }

    private void OnMouseDoubleClick(object sender, MouseButtonEventArgs e) => Close();
}
