/*
 * Handles a file-open request. It adds sessions from the requested files and then moves the .vbo
 * paths to the top of the recent-files list. It decides whether stored user-defined sectors can be
 * sent again or must be reset for a new circuit, deselects any selected ideal laps, refreshes the
 * map when needed and announces the session change. It also handles lap time edits and replaces a
 * video player on the UI thread. Order matters: sessions are added before HandleFileLoad reads the
 * session counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ActiproSoftware.Windows.DocumentManagement;
using CircuitToolsV3.Implementations.Extensions;
using CommunityToolkit.Mvvm.Messaging;

namespace CircuitToolsV3.Implementations.Services
{
	/// <summary>
	/// Service class providing messaging-related services such as sending commands to synchronize charts, graphs, and other UI elements. 
	/// </summary>
	public partial class MessageService : ServiceBase, Interfaces.Services.IMessageService, Interfaces.Services.IInitializeService,
		IRecipient<Messages.ChannelSelectedMessage>,
		IRecipient<Messages.ChannelsSelectionMessage>,
		IRecipient<Messages.ResetRequestMessage>,
		IRecipient<Messages.CircuitChangedMessage>,
		IRecipient<Messages.StepChangeMessage>,
		IRecipient<Messages.SyncTokenMessage>,
		IRecipient<Messages.LibraryRefreshMessage>,
		IRecipient<Messages.LoadFileMessage>,
		IRecipient<Messages.SaveFileMessage>,
		IRecipient<Messages.LapKeyMessage>,
		IRecipient<Messages.WindowLayoutMessage>,
		IRecipient<Messages.LapTimeEditMessage>,
		IRecipient<Messages.FolderPathMessage>,
		IRecipient<Messages.VideoPlayerMessage>,
		IRecipient<Messages.FileOpenRequestMessage>,
		IRecipient<Messages.SessionSelectedMessage>,
		IRecipient<Messages.ToggleRequestMessage>,
		IRecipient<Messages.VideoPlayerChangedMessage>,
		IRecipient<Messages.LapListRequestMessage>,
		IRecipient<Messages.LapChangedMessage>,
		IRecipient<Messages.VideoPlayerUpdateMessage>,
		IRecipient<Messages.SortDescriptionRequestMessage>,
		IRecipient<Views.ResetReferenceLapMessage>,
		IRecipient<Messages.SessionModelChangedMessage>,
		IRecipient<Messages.VboOpenDialogueSettingsMessage>,
		IRecipient<Messages.NullableBoolChangedMessage>,
		IRecipient<Messages.SectorClearMessage>,
		IRecipient<Messages.RefreshSignalMessage>,
		IRecipient<Messages.SessionViewModelChangedMessage>,
		IRecipient<Messages.SessionModeChangedMessage>,
		IRecipient<Messages.CancelSignalMessage>,
		IRecipient<Messages.SplitPointMessage>,
		IRecipient<Messages.RegionChangeMessage>,
		IRecipient<Messages.SectorGenerationModeMessage>,
		IRecipient<Messages.SplitPointsRequestMessage>,
		IRecipient<Messages.FlagChangedMessage2>,
		IRecipient<Messages.SessionViewMessage>,
		IRecipient<Messages.SettingsVisibilityMessage>,
		IRecipient<Messages.SplitPointListMessage>,
		IRecipient<Messages.CircuitVboxTypeMessage>,
		IRecipient<Messages.VboOpenDialogSettingsRequest>,
		IRecipient<Messages.ProgressStatusMessage>,
		IRecipient<Messages.ViewFullScreenMessage>,
		IRecipient<Messages.ViewDisplayStateMessage>
	{
		#region Receive

		// Because this handler is async void, the sender cannot await it, so FileLoadCompleted is
		// its completion signal. It is raised only after both the session add and the load steps
		// have finished.
		public async void Receive(Messages.FileOpenRequestMessage message)
		{
			await CircuitToolsV3.Interfaces.Classes.IServiceHelper.GetService<Interfaces.Classes.ISessionFromVboSync>().AddSessions(message);
			await HandleFileLoad(message);
			message.FileLoadCompleted?.Invoke();
		}

		private async Task HandleFileLoad(Messages.FileOpenRequestMessage message)
		{
			this.graphService.UpdateSectorBar();
			// The recent-files list is changed only when not in test mode.
			if (!CircuitToolsV3.Interfaces.Classes.IServiceHelper.GetService<Interfaces.Models.IGeneralSettingsModel>().IsInTestMode)
			{
				// Any exception while updating recent files is caught and ignored, so map, sector
				// and lap handling below still run.
				try
				{
					// Documents is bound to File > Recent files, so it is changed on the UI thread.
					await InvokeOnUiThreadAsync(() =>
					{
						RecentDocumentManager recentDocumentManager = this.mainViewModel.RecentFilesManager;
						// Only paths ending in ".vbo" are recorded, compared without case, so
						// "Run.VBO" qualifies.
						foreach (var value in message.Value.Where(static f => f.EndsWith(".vbo", StringComparison.InvariantCultureIgnoreCase)))
						{
							// The loop walks backwards so RemoveAt never shifts an entry that has
							// not been checked yet. Every existing entry with the same local path
							// is removed, so the path ends up listed once.
							for (int i = recentDocumentManager.Documents.Count - 1; i >= 0; i--)
							{
								if (value.Equals(recentDocumentManager.Documents[i].Location.LocalPath, StringComparison.InvariantCultureIgnoreCase))
								{
									recentDocumentManager.Documents.RemoveAt(i);
								}
							}
							// Each path is inserted at index 0, so with files A then B, B ends up
							// first and A second.
							recentDocumentManager.Documents.Insert(0, new DocumentReference(new Uri(value)));
						}
						// The list is serialized and saved once, after every insert.
						this.fileService.SaveRecentFiles(recentDocumentManager.Serialize());
					});
				}
				catch (Exception)
				{
				}
			}
			this.mapViewModel.UpdateMapVisibility();

			// Stays true unless the stored split point list is sent instead.
			bool requiresMapUpdate = true;
			// With exactly one session, the selected circuit decides whether the stored sectors
			// still apply.
			if (this.sessionsModel.SessionModels.Count == 1)
			{
				var circuitModel = this.sessionsModel.CircuitModels.FirstOrDefault(m => m.IsSelected);
				if (circuitModel != null)
				{
					// An empty stored name or a different circuit name resets user-defined sectors
					// before the new name is recorded, then sends the current generation mode
					// again.
					if (string.IsNullOrEmpty(this.sessionsModel.CircuitName) || !string.Equals(this.sessionsModel.CircuitName, circuitModel.Name))
					{
						this.ResetUserDefinedSectors();
						this.sessionsModel.CircuitName = circuitModel.Name;
						this.Messenger.Send(Messages.SectorGenerationModeMessage.Create(this.generalSettingsModel.SectorGenerationMode));
					}
					else if ((this.generalSettingsModel.SectorGenerationMode is Enums.SectorGenerationMode.UserDefined) && this.sessionsModel.UserDefinedSectors.Count > 0)
					{
						this.Messenger.Send(Messages.SplitPointListMessage.Create(this.sessionsModel.UserDefinedSectors));
						requiresMapUpdate = false;
					}
				}
				else
				{
					// With no selected circuit the name is cleared, so the next load that has a
					// circuit is treated as a change.
					this.sessionsModel.CircuitName = string.Empty;
				}
			}
			else if ((this.generalSettingsModel.SectorGenerationMode is Enums.SectorGenerationMode.UserDefined) && this.sessionsModel.UserDefinedSectors.Count > 0)
			{
				// With zero or several sessions, stored sectors are sent again whenever the mode
				// is UserDefined and at least one sector exists.
				this.Messenger.Send(Messages.SplitPointListMessage.Create(this.sessionsModel.UserDefinedSectors));
				requiresMapUpdate = false;
			}
			foreach (CircuitToolsV3.Interfaces.ViewModels.ISessionViewModel sessionViewModel in this.sessionsViewModel.SessionViewModels)
			{
				var iLapViewModel = sessionViewModel.IdealLapViewModel;
				if (iLapViewModel != null)
				{
					// A selected ideal lap is deselected and then passed to UpdateSelectedLapAsync
					// with time 0.
					if (iLapViewModel.IsSelected)
					{
						sessionViewModel.IdealLapViewModel.IsSelected = false;
						await UpdateSelectedLapAsync(sessionViewModel.IdealLapViewModel, 0);
					}
				}
			}
			if (requiresMapUpdate == true)
			{
				await this.mapService.RefreshMapAsync();
			}
			// Listeners are told about the sessions only after map and lap updates.
			SendSessionsChanged();
		}
		#endregion

		#region Handle

		#region Handle Change Player State
		public async void Receive(Messages.LapTimeEditMessage message)
		{
			// Video is paused before any lap change.
			await this.videoService.HandleChangePlayerState(Messages.PlayerStateChangeMessage.Create(Enums.PlayerState.Paused));
			try
			{
				var iLapViewModel = message.Value;
				// In Laps mode, or for a key ending in the "|All" token, the lap is reselected at
				// the edited time. Otherwise the whole matching session is loaded and the lap is
				// marked unselected.
				if (this.generalSettingsModel.SessionMode is Enums.SessionMode.Laps || iLapViewModel.Key.EndsWithToken("|All", StringComparison.InvariantCultureIgnoreCase))
				{
					await UpdateSelectedLapAsync(iLapViewModel, message.NewTimeMilliseconds);
				}
				else
				{
					var sessionModel = this.sessionService.GetSessionModelAndLapModelMatchingKey(iLapViewModel.Key).Item1;
					if (sessionModel == null)
					{
						// An unknown key returns here without clearing the reference lap.
						return;
					}
					var index = this.sessionsModel.SessionModels.IndexOf(sessionModel);
					this.AddWholeSessionModelToGraphVideoMap(sessionModel, index);
					iLapViewModel.IsSelected = false;
				}
				// An unselected reference lap makes the reference lap always the fastest.
				if (!iLapViewModel.IsSelected)
				{
					if (iLapViewModel.IsReferenceLap)
					{
						this.sessionsViewModel.ReferenceLapAlwaysFastest = true;
					}
				}
				// This runs on every path that reaches it; failures are logged without rethrowing.
				this.sessionService.SetReferenceLap(null);
				iLapViewModel = null;
			}
			catch (Exception ex)
			{
				Melmevo.Utilities.RLLogger.GetLogger().LogException(ex, false);
			}
		}
		#endregion

		// Pauses playback only if some player is currently playing, then swaps this lap's player.
		private async Task ReplacePlayerAsync(Messages.VideoPlayerUpdateMessage message, Interfaces.Models.ILapModel iLapModel, Interfaces.ViewModels.ILapViewModel iLapViewModel, List<double> aviTimes, long currentCombinedTimeMilliseconds)
		{
			if (this.videoViewModel.Players.Any(p => p.MediaPlayer?.State == Enums.PlayerState.Playing))
			{
				await this.videoService.HandleChangePlayerState(Messages.PlayerStateChangeMessage.Create(Enums.PlayerState.Paused));
			}
			await ServiceBase.InvokeOnUiThreadAsync(() =>
			{
				// The old player for the key is removed before the new one is added, within the
				// same UI-thread call.
				this.videoService.RemovePlayer(message.Value.Key);
				this.videoService.AddPlayer(iLapModel, iLapViewModel, aviTimes, currentCombinedTimeMilliseconds);
			});
		}
		#endregion
	}
}
