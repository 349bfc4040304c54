/*
 * Handles several app messages in a partial service class, working through shared session models,
 * session view models, the player list and the general settings held in the service's fields. A
 * selection change updates recent files, sectors, ideal-lap players and the map. A time update
 * pauses every player, then either opens a player at the new time or maps the whole session. A
 * reload rebuilds one video player in its existing slot. A reference-lap change recolours laps,
 * sectors, players and charts. Most handlers log and swallow exceptions, so one failing step does
 * not stop message handling.
 */
using ActiproSoftware.Windows;
using ActiproSoftware.Windows.DocumentManagement;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Implementations.Messages.ProgressMessages;
using CircuitToolsV3.Implementations.ViewModels;
using CircuitToolsV3.Implementations.Views;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Exports;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.Messaging;
using Melmevo.Core;
using Melmevo.Geodetics;
using Melmevo.Utilities;
using System.IO;
using System.Windows;

namespace CircuitToolsV3.Implementations.Services
{
    public partial class MessageService
        : ServiceBase, IMessageService, IInitializeService
    {
        #region Message Handlers

        /// <summary>
        /// The sector bar is updated first. The recent-file list is touched only outside test mode.
        /// The map is refreshed at the end only if stored user-defined sectors were not reapplied.
        /// </summary>
        private async Task HandleSelectionChanged(SelectionChangedMessage message)
        {
            dataSeriesService.UpdateSectorBar();

            if (!IServiceHelper.GetService<IGeneralSettingsModel>().IsInTestMode)
            {
#pragma warning disable CA1031 // Do not catch general exception types
                try
                {
                    RecentDocumentManager recentDocumentManager = recentFilesService.RecentFilesManager;
                    // Profile files are skipped. Files are processed in order and each is inserted
                    // at index 0, so the last file in the message ends up first: selecting A then
                    // B gives B, A at the top.
                    foreach (string file in message.Value.Where(s => !IUserModel.IsProfileFile(s)))
                    {
                        // Walks backwards so RemoveAt does not shift an unvisited entry into the
                        // current index. This drops every earlier entry with the same local path,
                        // compared case-insensitively.
                        for (int i = recentDocumentManager.Documents.Count - 1; i >= 0; i--)
                        {
                            if (file.Equals(recentDocumentManager.Documents[i].Location.LocalPath, StringComparison.InvariantCultureIgnoreCase))
                            {
                                recentDocumentManager.Documents.RemoveAt(i);
                            }
                        }
                        recentDocumentManager.Documents.Insert(0, new DocumentReference(new Uri(file)));
                    }

                    // Saved once after all files are placed. Any failure here or above is only
                    // logged, so map, sector and player handling below still runs.
                    settingsService.SaveRecentFiles(recentDocumentManager.Serialize());
                }
                catch (Exception e)
                {
                    RLLogger.GetLogger().LogException(e);
                }
#pragma warning restore CA1031 // Do not catch general exception types
            }

            mapVisibilityService.UpdateMapVisibility();

            //NOTE: Create user-defined sectors if the selected file was a circuit
            bool createSectors = true;
            // With exactly one session, a circuit whose name differs from the stored CircuitName,
            // or with no stored name, counts as a new circuit. Track map holes are reloaded, the
            // name is stored and sectors are regenerated in the current mode, leaving
            // createSectors true.
            if (sessionsModel.SessionModels.Count == 1)
            {
                ICircuitModel? circuitModel = sessionsModel.CurrentCircuit;
                if (circuitModel != null)
                {
                    if (string.IsNullOrEmpty(sessionsModel.CircuitName) || !string.Equals(sessionsModel.CircuitName, circuitModel.Name))
                    {
                        ReloadTrackMapHolesFromSettings();
                        sessionsModel.CircuitName = circuitModel.Name;
                        Messenger.Send(ReloadUserDefinedSectorsMessage.Create(generalSettingsModel.SectorGenerationMode));
                    }
                    else if (generalSettingsModel.SectorGenerationMode == SectorGenerationMode.UserDefined && sessionsModel.UserDefinedSectors.Count > 0)
                    {
                        // Same circuit as before with stored user-defined sectors: they are
                        // reapplied and the map refresh at the end is skipped.
                        Messenger.Send(ApplyUserDefinedSectorsMessage.Create(sessionsModel.UserDefinedSectors));
                        createSectors = false;
                    }
                }
                else
                {
                    // Clearing the name makes the next circuit selection count as a change.
                    sessionsModel.CircuitName = string.Empty;
                }
            }
            else if (generalSettingsModel.SectorGenerationMode == SectorGenerationMode.UserDefined && sessionsModel.UserDefinedSectors.Count > 0)
            {
                // With zero or several sessions, stored user-defined sectors are reapplied in
                // place of a map refresh.
                Messenger.Send(ApplyUserDefinedSectorsMessage.Create(sessionsModel.UserDefinedSectors));
                createSectors = false;
            }

            // A selected ideal lap is deselected and opened as a player at 0 ms instead. Each
            // AddPlayer is awaited in turn, one session after another.
            foreach (ISessionViewModel sessionViewModel in sessionsViewModel.SessionViewModels)
            {
                ILapViewModel? ideal = sessionViewModel.IdealLapViewModel;
                if (ideal == null || !ideal.IsSelected) continue;
                sessionViewModel.IdealLapViewModel!.IsSelected = false;
                await AddPlayer(sessionViewModel.IdealLapViewModel, 0);
            }

            if (createSectors)
            {
                // Runs only when no ApplyUserDefinedSectorsMessage was sent above.
                await mapService.RefreshMapAsync();
            }
        }

        /// <summary>
        /// Pauses all players before moving any of them. In single-session mode, or for a key
        /// ending in the "|All" token, a player is added at the new time. Otherwise the whole
        /// matching session is mapped to graph video and the lap is deselected. If no session
        /// matches the key, the method returns before the reference lap is touched.
        /// </summary>
        private async Task HandleUpdatePlayersTime(UpdatePlayerTimeMessage message)
        {
            await playersService.HandleChangePlayerState(ChangePlayerStateMessage.Create(PlayerState.Paused));

#pragma warning disable CA1031 // Do not catch general exception types
            try
            {
                ILapViewModel? lap = message.Value;
                if (generalSettingsModel.SessionMode == SessionMode.Single || lap.Key.EndsWithToken("|All", StringComparison.InvariantCultureIgnoreCase))
                {
                    await AddPlayer(lap, message.NewTimeMilliseconds);
                }
                else
                {
                    (ISessionModel? sessionModel, _) = sessionsService.GetSessionModelAndLapModelMatchingKey(lap.Key);

                    if (sessionModel is null)
                    {
                        return;
                    }

                    AddWholeSessionModelToGraphVideoMap(sessionModel);
                    lap.IsSelected = false;
                }

                // A lap that ended up deselected while being the reference switches the view model
                // back to always using the fastest lap before SetReferenceLap(null) is called.
                if (!lap.IsSelected && lap.IsReferenceLap)
                {
                    sessionsViewModel.ReferenceLapAlwaysFastest = true;
                }

                sessionsService.SetReferenceLap(null);

                lap = null;
            }
            catch (Exception e)
            {
                RLLogger.GetLogger().LogException(e);
            }
#pragma warning restore CA1031 // Do not catch general exception types
        }

        /// <summary>
        /// Rebuilds the player whose key matches the message, from the supplied lap, AVI times and
        /// combined time. The playing check reads the player collection on the UI thread, and all
        /// players are paused only if one was playing.
        /// </summary>
        private async Task HandleReloadPlayerMessage(ReloadPlayerMessage message,
                                                     ILapModel lapModel,
                                                     ILapViewModel lapViewModel,
                                                     List<double> aviTimes,
                                                     long currentCombinedTimeMilliseconds)
        {
#pragma warning disable CA1031 // Do not catch general exception types
            try
            {
                bool anyPlaying = false;
                await ServiceBase.InvokeOnUiThreadAsync(() =>
                {
                    anyPlaying = playersViewModel.Players.Any(p => p.IsPlaying);
                });

                if (anyPlaying)
                {
                    TraceLog.Write("MsgService.Reload", message.Value.Key, "pausing all players before rebuild");
                    await playersService.HandleChangePlayerState(ChangePlayerStateMessage.Create(PlayerState.Paused));
                }

                await ServiceBase.InvokeOnUiThreadAsync(() =>
                {
                    // The slot is found before removal and compared ordinally by key. It is -1
                    // when no player has that key, in which case the new player is left wherever
                    // it lands.
                    int slotIndex = playersViewModel.Players.ToList().FindIndex(p => string.Equals(p.Key, message.Value.Key));
                    TraceLog.Write("MsgService.Reload", message.Value.Key, $"destroy + rebuild (slot={slotIndex})");

                    playersService.RemovePlayer(message.Value.Key);

                    IVideoPlayerViewModel? newPlayer = playersService.AddPlayer(lapModel, lapViewModel, aviTimes, currentCombinedTimeMilliseconds);

                    if (slotIndex >= 0 && newPlayer != null)
                    {
                        int currentIndex = playersViewModel.Players.IndexOf(newPlayer);
                        // The new player is only moved backwards. With players A, B, C and A
                        // reloaded, slot is 0; if the new player lands at index 2, it is moved to
                        // 0, restoring A, B, C order.
                        if (currentIndex >= 0 && currentIndex > slotIndex)
                        {
                            playersViewModel.Players.Move(currentIndex, slotIndex);
                        }
                    }

                    TraceLog.Write("MsgService.Reload", message.Value.Key, $"rebuild done newPlayer={(newPlayer == null ? "null" : "ok")} playerCount={playersViewModel.Players.Count}");
                });
            }
            catch (Exception e)
            {
                RLLogger.GetLogger().LogException(e);
            }
#pragma warning restore CA1031 // Do not catch general exception types
        }

        #endregion

        /// <summary>
        /// A non-null message lap becomes the reference first. The reference is then read back from
        /// the view model, so an existing reference is still applied when the message carries null.
        /// It becomes the controlling player and drives the video-time update. Colours, data
        /// series, sector bar and map are refreshed in every case.
        /// </summary>
        private async Task HandleLapTimeMessages(LapTimesComparisonChanged message)
        {
            ILapViewModel? referenceLapViewModel = message.Value;
            if (referenceLapViewModel != null)
            {
                sessionsService.SetReferenceLap(referenceLapViewModel);
            }

            referenceLapViewModel = sessionsViewModel.ReferenceLapViewModel;
            if (referenceLapViewModel != null)
            {
                playersService.SetControllingPlayer(referenceLapViewModel.Key);
                // When exactly two summary laps are shown, the second is replaced by the
                // reference, unless it is the ideal lap.
                if (sessionsViewModel.SummaryLapViewModels.Count == 2 && !referenceLapViewModel.IsIdealLap)
                {
                    if (IsOnUiThread)
                    {
                        sessionsViewModel.SummaryLapViewModels[1] = referenceLapViewModel;
                    }
                    else
                    {
                        // Not awaited, so the summary swap may complete after the steps below.
                        _ = ServiceBase.InvokeOnUiThreadAsync(() => this.sessionsViewModel.SummaryLapViewModels[1] = referenceLapViewModel);
                    }
                }

                sessionsService.SetReferenceLap(referenceLapViewModel);

                await UpdateVideoTimes(referenceLapViewModel);
            }

            // The laps returned by colouring are passed to the players so that video players match
            // the lap colours.
            IList<ILapViewModel> colouredLaps = sessionsService.AssignColoursToSelectedLaps();
            sessionsService.AssignColoursToSectors();
            playersService.ApplyLapColoursToPlayers(colouredLaps);
            dataSeriesService.RefreshDataSeries();
            dataSeriesService.UpdateSectorBar();

            // Not awaited: the method completes before the map refresh does.
            _ = mapService.RefreshMapAsync();
        }
    }
}
