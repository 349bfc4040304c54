/*
 * Handles six messenger notifications: file-open requests, folder paths, lap-time edits, changes
 * of the controlling video player, lap changes and the removal of a session. Each is an explicit
 * IRecipient<T>.Receive implementation declared async void, so callers never wait on it. Where
 * wrapped, failures are logged through RLLogger rather than rethrown. Work that touches WPF
 * objects is pushed onto the application dispatcher, while file loading runs on the thread pool.
 * Session removal tears the session out of the video, graph, session, map and data services, then
 * rebuilds reference laps, sectors, deltas and the map for whatever sessions remain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ActiproSoftware.Windows.Extensions;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Implementations.Views;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.Messaging;
using Melmevo.Utilities;
using System.Windows;

namespace CircuitToolsV3.Implementations.Services;

/// <summary>
/// Class MessageService.
/// </summary>
public partial class MessageService : ServiceBase, IMessageService, IInitializeService, IRecipient<ChannelSelectedMessage>, IRecipient<ChannelsSelectionMessage>, IRecipient<ResetRequestMessage>, IRecipient<CircuitChangedMessage>, IRecipient<StepChangeMessage>, IRecipient<SyncTokenMessage>, IRecipient<LibraryRefreshMessage>, IRecipient<LoadFileMessage>, IRecipient<SaveFileMessage>, IRecipient<LapKeyMessage>, IRecipient<WindowLayoutMessage>, IRecipient<LapTimeEditMessage>, IRecipient<FolderPathMessage>, IRecipient<VideoPlayerMessage>, IRecipient<FileOpenRequestMessage>, IRecipient<SessionSelectedMessage>, IRecipient<ToggleRequestMessage>, IRecipient<VideoPlayerChangedMessage>, IRecipient<LapListRequestMessage>, IRecipient<LapChangedMessage>, IRecipient<VideoPlayerUpdateMessage>, IRecipient<SortDescriptionRequestMessage>, IRecipient<ResetReferenceLapMessage>, IRecipient<SessionModelChangedMessage>, IRecipient<VboOpenDialogueSettingsMessage>, IRecipient<NullableBoolChangedMessage>, IRecipient<SectorClearMessage>, IRecipient<RefreshSignalMessage>, IRecipient<SessionViewModelChangedMessage>, IRecipient<SessionModeChangedMessage>, IRecipient<CancelSignalMessage>, IRecipient<SplitPointMessage>, IRecipient<RegionChangeMessage>, IRecipient<SectorGenerationModeMessage>, IRecipient<SplitPointsRequestMessage>, IRecipient<FlagChangedMessage2>, IRecipient<SessionViewMessage>, IRecipient<SettingsVisibilityMessage>, IRecipient<SplitPointListMessage>, IRecipient<CircuitVboxTypeMessage>, IRecipient<VboOpenDialogSettingsRequest>, IRecipient<ProgressStatusMessage>, IRecipient<ViewFullScreenMessage>, IRecipient<ViewDisplayStateMessage>
{
  #region Receive Messages
  // message.Value holds candidate file paths, and missing ones are blanked in place before
  // loading. Example: ["a.vbo" existing, "b.vbo" missing] prompts about b.vbo and becomes
  // ["a.vbo", ""] whichever button the user picks.
  async void IRecipient<FileOpenRequestMessage>.Receive(FileOpenRequestMessage message)
  {
    try
    {
      // Without a main window there is no owner for the dialog, so the existence check is skipped
      // and every path is passed on unchanged.
      if (Application.Current?.MainWindow != null)
      {
        for (int i = 0; i < message.Value.Length; i++)
        {
          // Empty entries are left alone, so a blank path never produces a prompt.
          if (!string.IsNullOrEmpty(message.Value[i]) && !File.Exists(message.Value[i]))
          {
            var msg = string.Format(Properties.Resources.MruFileNotFoundMessage, message.Value[i]);
            var title = Properties.Resources.MruFileNotFoundTitle;
            if (MessageBox.Show( Application.Current.MainWindow, msg, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
              // The loop walks backwards so RemoveAt does not shift entries that have not been
              // visited yet, and every duplicate of the path is removed.
              for (var docReferenceCount = this.mainViewModel.RecentFilesManager.Documents.Count - 1; docReferenceCount >= 0; docReferenceCount--)
              {
                // Comparison is ordinal and case-sensitive against the document's LocalPath, so a
                // path differing only in letter case stays in the recent list.
                if (string.Equals(this.mainViewModel.RecentFilesManager.Documents[docReferenceCount].Location.LocalPath, message.Value[i]))
                {
                  this.mainViewModel.RecentFilesManager.Documents.RemoveAt(docReferenceCount);
                }
              }
            }

            message.Value[i] = string.Empty;
          }
        }
      }

      // Loading runs on a pool thread and is awaited, so its exceptions still reach the catch
      // below.
      await Task.Run(() => this.HandleLoadSelectedFiles(message));
    }
    catch (Exception ex)
    {
      RLLogger.GetLogger().LogException(ex, forRethrow: false);
    }
  }

  async void IRecipient<FolderPathMessage>.Receive(FolderPathMessage message)
  {
    try
    {
      await this.LoadUserDefinedCircuitLayoutAsync(message);
    }
    catch (Exception ex)
    {
      RLLogger.GetLogger().LogException(ex, forRethrow: false);
    }
  }

  async void IRecipient<LapTimeEditMessage>.Receive(LapTimeEditMessage message)
  {
    // Marshals to the UI dispatcher and forwards to another Receive overload that accepts this
    // message type; this handler has no try/catch of its own.
    await Application.Current.Dispatcher.InvokeAsync(() => this.Receive(message));
  }

  async void IRecipient<VideoPlayerChangedMessage>.Receive(VideoPlayerChangedMessage message)
  {
    try
    {
      // Have to find the session which should control playback state.
      var playerViewModel = (IVideoPlayerViewModel)message.Value;
      // Keeps the player's key unchanged when some lap in any session carries exactly that key;
      // otherwise it falls back to the TrimFull form of the key.
      var playerKey = this.sessionsViewModel.SessionViewModels
                             .SelectMany(s => s.LapViewModels).FirstOrDefault(l => l.Key == playerViewModel.Key)?.Key
                      ?? playerViewModel.Key.TrimFull();
      // The controlling player is set before the sync token is broadcast, with a 25 ms pause
      // between the two steps.
      await this.videoService.SetControllingPlayer(playerKey);
      await Task.Delay(25);
      this.Messenger.Send(SyncTokenMessage.Create("MessageService"));
      var mediaPlayer = playerViewModel.MediaPlayer;
      if (mediaPlayer is not null)
      {
        // Polls every 10 ms until the player reports Paused or 2000 ms pass on the wall clock,
        // then initialises it either way.
        var waitUntil = DateTime.Now.AddMilliseconds(2000);
        while (mediaPlayer.State != PlayerState.Paused && DateTime.Now < waitUntil)
        {
          await Task.Delay(10);
        }

        await mediaPlayer.OnInitialisedAsync(playerViewModel.IsFullScreenPlayer);
      }

      // Paused is broadcast even when the view model has no media player.
      IServiceHelper.Send(PlayerStateChangeMessage.Create(PlayerState.Paused));
    }
    catch (Exception ex)
    {
      RLLogger.GetLogger().LogException(ex, forRethrow: false);
    }
  }

  async void IRecipient<LapChangedMessage>.Receive(LapChangedMessage message)
  {
    try
    {
      // InvokeAsync with an async lambda yields an operation wrapping a Task. The double await
      // waits for the dispatch and then for ExecuteAsync itself, so its exceptions land in the
      // catch.
      await await Application.Current.Dispatcher.InvokeAsync(async () =>
      {
        await this.ExecuteAsync(message);
      });
    }
    catch (Exception ex)
    {
      RLLogger.GetLogger().LogException(ex, forRethrow: false);
    }
  }

  async void IRecipient<SessionViewModelChangedMessage>.Receive(SessionViewModelChangedMessage message)
  {
    try
    {
      var sessionToRemove = message.Value;
      // The session we are removing might be the reference, so we want to go back to the lap fastest mode
      if (sessionToRemove.LapViewModels.Any(l =>
            this.mapViewModel.LapData.Any(d => d.IsReferenceLap && d.Key == l.Key))
          || this.sessionsViewModel.SessionViewModels.Count == 1)
      {
        this.sessionsViewModel.ReferenceLapAlwaysFastest = true;
      }

      // This will trigger the calculation of the channel data & the recalculation of corners etc.  Pause the session player
      // so the user can see the result of this.
      await this.videoService.HandleChangePlayerState(PlayerStateChangeMessage.Create(PlayerState.Paused));

      this.videoService.RemoveSession(sessionToRemove.Key);
      this.graphService.RemoveSession(sessionToRemove.Key);
      this.sessionService.RemoveSessionModel(sessionToRemove);

      // With fewer than two sessions left, a selected ideal lap is deselected and passed to
      // UpdateSelectedLapAsync with 0.
      if (this.sessionsViewModel.SessionViewModels.Count < 2 && this.sessionsViewModel.IdealLapViewModel?.IsSelected == true)
      {
        this.sessionsViewModel.IdealLapViewModel.IsSelected = false;
        await this.UpdateSelectedLapAsync(this.sessionsViewModel.IdealLapViewModel, 0);
      }

      // Remove all the lap data - we want to recalculate everything without including the removed session.
      foreach (var mapDataModel in this.mapViewModel.LapModels
                                      .Where(m => m.Item1.Key.StartsWith(sessionToRemove.Key + "|", StringComparison.Ordinal))
                                      .Select(m => m.Item1.Key)
                                      .ToList())
      {
        this.mapService.RemoveLapFromMap(mapDataModel);
      }

      this.mapViewModel.LapModels.RemoveAll(m => m.Item1.Key.StartsWith(sessionToRemove.Key + "|", StringComparison.Ordinal));
      this.mapViewModel.LapData.RemoveAll(m => m.Key.StartsWith(sessionToRemove.Key + "|", StringComparison.Ordinal));

      this.dataService.Remove(sessionToRemove.Key);

      this.sessionService.ResetSplits();

      // Update session view bindings (epochs and lap deltas).
      foreach (var sessionModels in this.sessionsViewModel.SessionViewModels)
      {
        this.sessionService.SelectFastestLap(sessionModels);
      }

      // With no sessions left, circuit, split and graph state is reset. Otherwise graph channels
      // are rebuilt, and RefreshDataSeries must follow SetAvailableChannels.
      if (this.sessionsModel.SessionModels.Count == 0)
      {
        IServiceHelper.Send(PreserveStateMessage.Create(false));
        this.sessionsViewModel.ReferenceLapAlwaysFastest = true;
        this.graphService.ClearChannelsAndGraph();
        this.mapViewModel.UpdateMapVisibility();
        this.mapViewModel.IsEditingSectors = false;
        this.mapViewModel.EditedSectorSplits = [];
        this.sessionsModel.StartFinish = null;
        this.sessionsModel.Finish = null;
        this.sessionsModel.Splits.Clear();
        this.sessionsModel.CircuitModels.Clear();
        this.sessionsModel.CircuitName = string.Empty;
      }
      else
      {
        this.graphService.SetAvailableChannels();
        this.graphService.RemoveOrphanedGraphChannels();
        this.graphService.UpdateGraphChannelSelectionState();

        // This must be once available channels has been set
        this.graphService.RefreshDataSeries();
      }

      // Runs after the per-session fastest-lap selection above, so the reference lap, sectors and
      // deltas reflect only the remaining sessions before the map and views redraw.
      this.sessionService.SetReferenceLap();
      IServiceHelper.GetService<ISectorGenerator>().ForAllSessions();
      this.sessionService.UpdateLapDeltasForSessionView();
      await this.mapService.RedrawMapAsync(false);
      await InvokeOnUiThreadAsync(RefreshIndependentViews);
    }
    catch (Exception ex)
    {
      RLLogger.GetLogger().LogException(ex, forRethrow: false);
    }
  }
  #endregion
}
