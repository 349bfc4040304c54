/*
 * These handlers turn messenger notifications into window work. They refresh the title when the
 * session mode changes, drop missing recent files before loading the rest in the background, and
 * restore layouts. They also close the app on the dispatcher, bring a new video player to a
 * paused, initialised state, and show intersection status. Most handlers catch and log their own
 * exceptions, since an async void method has no caller to observe a failure.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using CircuitToolsV3.Implementations.Common;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.ViewModels;
using CircuitToolsV3.Properties;
using CommunityToolkit.Mvvm.Messaging;
using Melmevo.Utilities;

namespace CircuitToolsV3.Implementations.Services;

public partial class MessageService
{
    public async void Receive(NewSessionMessage message)
    {
        try
        {
            // Repeated modes are ignored. The stored mode is updated only after the title is set,
            // so a failed SetTitle leaves it unchanged and the next message with the same mode
            // tries again.
            if (message.Value == lastProcessedSessionMode) return;

            // The delegate returns a task, so InvokeAsync yields a task of a task; Unwrap makes
            // the await wait for the title update itself.
            await Application.Current.Dispatcher.InvokeAsync(() => ApplicationHelper.SetTitle()).Task.Unwrap();
            lastProcessedSessionMode = message.Value;
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception, false);
        }
    }

    public async void Receive(FileOpenedMessage message)
    {
        try
        {
            // Paths are checked and the prompt is shown only when a main window exists to own the
            // dialog; otherwise every path goes on unchecked.
            if (Application.Current?.MainWindow is not null)
            {
                for (var index = 0; index < message.Value.Length; index++)
                {
                    if (!string.IsNullOrEmpty(message.Value[index]) && !File.Exists(message.Value[index]))
                    {
                        if (MessageBox.Show(Application.Current.MainWindow, string.Format(Resources.MruFileNotFoundMessage, message.Value[index]), Resources.MruFileNotFoundTitle, MessageBoxButton.YesNo, MessageBoxImage.Warning) ==
                            MessageBoxResult.Yes)
                        {
                            // Walking backwards keeps RemoveAt from shifting entries not yet
                            // visited, and every entry with a matching local path is removed.
                            for (var j = _mainView.RecentFilesManager.Documents.Count - 1; j >= 0; j--)
                            {
                                if (string.Equals(_mainView.RecentFilesManager.Documents[j].Location.LocalPath, message.Value[index]))
                                {
                                    _mainView.RecentFilesManager.Documents.RemoveAt(j);
                                }
                            }
                        }

                        // The path is blanked in the message array whether or not the user agreed
                        // to removal, so AddToMRUFiles sees an empty string in its place.
                        message.Value[index] = string.Empty;
                    }
                }
            }
            
            // Key preview and the cursor are held for the whole load; the finally block releases
            // both even if loading throws.
            _mainView.SuspendMainViewKeyPreview = true;
            _undoTransformGraph.BeginPreserveCursorAcrossReferenceChange();
            
            await Task.Run(async () => await AddToMRUFiles(message));
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception, false);
        }
        finally
        {
            _undoTransformGraph.RestorePreservedCursorAcrossReferenceChange();
            _mainView.SuspendMainViewKeyPreview = false;
        }
    }

    public async void Receive(RestoreLayoutMessage message)
    {
        try
        {
            await RestoreViewLayout(message.Value);
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception, false);
        }
    }

    public async void Receive(CloseApplicationMessage message) => await Application.Current.Dispatcher.InvokeAsync(() => CloseApplication());

    public async void Receive(InitialiseVideoPlayerMessage message)
    {
        try
        {
            IVideoPlayerViewModel videoPlayerViewModel = message.Value;
            // The reference lap's key is used when there is one; otherwise the player's own
            // trimmed key is used.
            string controllingKey = _lapDataService.GetReferenceLapModelAndViewModel().Item2?.Key ?? videoPlayerViewModel.Key.TrimFull();

            await _playerSyncService.SetControllingPlayer(controllingKey);
            await Task.Delay(25);

            Messenger.Send(PauseAllPlayersMessage.Create("MessageService"));

            IMediaPlayer? mediaPlayer = videoPlayerViewModel.MediaPlayer;

            if (mediaPlayer is not null)
            {
                DateTime timeout = DateTime.Now.AddMilliseconds(2000);

                // Polls every 10 ms for up to 2000 ms; on timeout it still goes on to initialise
                // the player.
                while (mediaPlayer.State != PlayerState.Paused && DateTime.Now < timeout)
                {
                    await Task.Delay(10);
                }

                await mediaPlayer.OnInitialisedAsync(videoPlayerViewModel.IsFullScreenPlayer);
            }

            // Paused is broadcast even when the view model has no media player.
            IServiceHelper.Send(PlayerStateChangedMessage.Create(PlayerState.Paused));
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception, false);
        }
    }

    public async void Receive(IntersectionStatusMessage message)
    {
        try
        {
            await Application.Current.Dispatcher.InvokeAsync(() => DisplayIntersectionStatus(message.Value));
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception, false);
        }
    }
}
