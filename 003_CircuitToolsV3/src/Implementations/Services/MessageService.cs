/*
 * Routes application messages from the messenger to the session, map, video, file and settings
 * services, so that views never call those services directly. Initialize registers every
 * IRecipient implementation at once, and each Receive method then runs when its message is sent.
 * The handlers share the settings and sessions models and a few private fields: a guard flag that
 * prevents overlapping video exports, and a stopwatch that measures data loading across many
 * progress messages. Several handlers are async void, so their exceptions are not returned to the
 * sender.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Implementations.Models;
using CircuitToolsV3.Implementations.ViewModels;
using CircuitToolsV3.Implementations.Views;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using CircuitToolsV3.Properties;
using CommunityToolkit.Mvvm.Messaging;
using Melmevo.DataSource;
using Melmevo.DataTypes;
using Melmevo.Licensing;

namespace CircuitToolsV3.Implementations.Services;

public partial class MessageService(ISessionService iSessionService, IGraphService iGraphService, IVideoService iVideoService, IMapService iMapService,
		ISettingsService iSettingsService, IFileService iFileService, IDataService iDataService, IGeneralSettingsModel iGeneralSettingsModel,
		IChannelSettingsModel iChannelSettingsModel, ISessionsModel iSessionsModel, ISessionsViewModel iSessionsViewModel, IGraphViewModel iGraphViewModel,
		IMapViewModel iMapViewModel, IMainViewModel iMainViewModel, IVideoViewModel iVideoViewModel) :
	ServiceBase, IMessageService, IInitializeService, IRecipient<LogSoftwareUsageMessage>, IRecipient<RequestShow2dInsightsMessage>, IRecipient<RequestShowTrackReportMessage>,
	IRecipient<CloseSessionMessage>, IRecipient<SessionClosedMessage>, IRecipient<SuspendViewKeyPreviewMessage>, IRecipient<WindowResizeMoveEndMessage>,
	IRecipient<ExportSessionVideosMessage>, IRecipient<ExportChannelsMessage>, IRecipient<ExportReferenceLapMessage>,
	IRecipient<LapTimeAdjustmentResultsMessage>, IRecipient<ReferenceLapChangedMessage>,
	IRecipient<ResetReferenceLapMessage>,
	IRecipient<ExportPitLaneMessage>, IRecipient<SetCurrentViewMessage>,
	IRecipient<ChangeSessionProgressMessage>, IRecipient<SetGateWidthMessage>,
	IRecipient<RequestIdealLapVideoMessage>, IRecipient<SetStartFinishMessage>, IRecipient<TrackSessionMarkerPositionChangedMessage>,
	IRecipient<SessionSelectionChangedMessage>,
	IRecipient<SetStartOfSectorMessage>,
	IRecipient<SetEndOfSectorMessage>,
	IRecipient<SessionModifiedMessage>,
	IRecipient<SetMapViewCourseUpMessage>,
	IRecipient<SetSectorToSplitPointMessage>
{
	// True from the moment a session-video export is accepted until its background task finishes,
	// or until the request ends without starting an export; a new export request is ignored while
	// it is set.
	private bool isExportingSessionVideo;
	private SessionMode? lastProcessedSessionMode;
	// Started by the first progress message of a load and read again by every later progress
	// message and by DataLoadFinished, so it times the whole load rather than one file.
	private readonly Stopwatch loadVboStopwatch = new();
	private DateTime lastCompareLapLastCycled = DateTime.UtcNow;

	// Must run before any of these messages are sent, because handlers receive nothing until
	// RegisterAll has subscribed them.
	public void Initialize()
	{
		Messenger.RegisterAll(this);
	}

	public bool IsExportingSessionVideo => isExportingSessionVideo;

	#region On Start

	public void Receive(LogSoftwareUsageMessage message) => UsageTracker(message);

	// Builds a usage record from the entry assembly's file version and the circuit database
	// version, then hands it to the shared usage logger with the project and installation ids
	// carried by the message.
	private static void UsageTracker(LogSoftwareUsageMessage message)
	{
		(string?, string?, string?) circuitDatabaseVersion = IServiceHelper.GetService<ICircuitService>().GetCircuitDatabaseVersion();
		// Any "*" in the file version becomes "0", so a version such as 3.1.* is logged as 3.1.0;
		// a missing FileVersion gives an empty string.
		string softwareVersion = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly()?.Location ?? string.Empty).FileVersion?.Replace("*", "0") ?? string.Empty;
		// The three-part tuple is interpolated through its own ToString, so the second part reads
		// like "(a, b, c)" after the semicolon.
		string hardwareVersion = $"{softwareVersion};{circuitDatabaseVersion}";
		(string projectIdentifier, string installationId) = message.Value;
		SoftwareUsageLogger.Instance.Log(Internal.ProductIdentifier, projectIdentifier,
			hardwareVersion, string.Empty, installationId, null);
	}

	#endregion On Start
	#region Show Windows Method

	public void Receive(RequestShow2dInsightsMessage message) => ShowInsightsView(message);

	// Keeps at most one insights window open: an existing one is brought forward and retargeted,
	// otherwise a new one is created.
	private void ShowInsightsView(RequestShow2dInsightsMessage message)
	{
		InsightsView? insightsView = MiscellaneousExtensions.FindWindow<InsightsView>();
		if (insightsView is not null)
		{
			insightsView.BringToFront();
			// The requested corner is passed to the open window only when a name was given; with
			// no name, the existing selection is left as it is.
			if (!string.IsNullOrEmpty(message.TargetCornerName))
			{
				// The value is copied into a local so the queued lambda captures a plain string
				// rather than the message.
				string target = message.TargetCornerName;
				// Queued at Background priority, so the selection runs after the dispatcher's
				// higher-priority work such as layout and input.
				insightsView.Dispatcher.BeginInvoke(() => insightsView.SelectCornerByName(target), System.Windows.Threading.DispatcherPriority.Background);
			}

			return;
		}
		// A new window gets the corner through PendingTargetCorner instead, since it has not
		// loaded yet; its owner is the main window.
		new InsightsView
			{
				Owner = Application.Current.MainWindow,
				PendingTargetCorner = message.TargetCornerName
			}.Show();
	}

	public void Receive(RequestShowTrackReportMessage message) => ShowTrackReportView();

	// Same single-instance rule as the insights window, but with no target to pass on.
	private void ShowTrackReportView()
	{
		TrackReportView? existingWindow = MiscellaneousExtensions.FindWindow<TrackReportView>();
		if (existingWindow is not null)
		{
			existingWindow.BringToFront();
			return;
		}
		new TrackReportView
			{
				Owner = Application.Current.MainWindow
			}.Show();
	}

	public void Receive(CloseSessionMessage message) => CloseInsightsAndTrackReport();

	// Runs when a session is about to close; both report windows are shut, and the
	// null-conditional calls make this a no-op when neither is open.
	private static void CloseInsightsAndTrackReport()
	{
		MiscellaneousExtensions.FindWindow<InsightsView>()?.Close();
		MiscellaneousExtensions.FindWindow<TrackReportView>()?.Close();
	}

	public void Receive(SessionClosedMessage message) => RefreshIndependentViews();

	// Runs after a session has closed and, unlike the handler above, keeps the windows open and
	// lets each one refresh its own content.
	private static void RefreshIndependentViews()
	{
		MiscellaneousExtensions.FindWindow<InsightsView>()?.RefreshAfterSessionClosed();
		TrackReportView? trackReportView = MiscellaneousExtensions.FindWindow<TrackReportView>();
		// The track report is refreshed through its service only when its DataContext is an
		// ITrackReportViewModel; any other DataContext is skipped.
		if (trackReportView?.DataContext is ITrackReportViewModel trackReportViewModel)
		{
			IServiceHelper.GetService<ITrackReportService>().RefreshAfterSessionClosed(trackReportViewModel);
		}
	}
	
	#endregion

	#region Settings and Tooling
	public void Receive(SuspendViewKeyPreviewMessage message)
	{
		iMainViewModel.SuspendMainViewKeyPreview = message.Value;
	}

	// Copies the final window geometry, state, collapsed container ids and view state into the
	// settings model, then writes the settings to disk once for the whole set.
	public void Receive(WindowResizeMoveEndMessage message)
	{
		(double top, double left, double width, double height, WindowState windowState, string serializedCollapsedContainerIds, string viewState) = message.Value;
		iGeneralSettingsModel.LastTop = top;
		iGeneralSettingsModel.LastLeft = left;
		iGeneralSettingsModel.LastWindowState = windowState;
		iGeneralSettingsModel.LastHeight = height;
		iGeneralSettingsModel.LastWidth = width;
		iGeneralSettingsModel.SerializedContainers = serializedCollapsedContainerIds;
		iGeneralSettingsModel.ViewState = viewState;
		iFileService.SaveSettings();
	}

	public void Receive(ExportSessionVideosMessage message)
	{
		// Repeated export requests arriving while one is running return here without doing
		// anything.
		if (isExportingSessionVideo) return;
		isExportingSessionVideo = true;
		// Tells the outer finally whether the background task now owns the job of clearing the
		// guard flag.
		bool exportStarted = false;
		try
		{
			// Only sessions that have video, are not the one currently open and did not fail to
			// load take part in the export.
			List<ISessionViewModel> iSessionViewModels = iSessionsViewModel.SessionViewModels
				.Where(e => e is
				{
					IsVideoAvailable: true,
					IsSessionCurrentlyOpen: false,
					IsFailedSession: false
				  }
				).ToList();
			if (iSessionViewModels.Any() is false) return;
			List<ISessionModel>? iSessionModels = iSessionService.GetAllSessionModels()
				.Where(e => iSessionViewModels.Any(a => a.Key == e.Key)).ToList();
			if (iSessionModels.Any() is false) return;
			// Collects the selected lap keys from every eligible session into one list, which is
			// then matched against each session's laps by key.
			List<string> selectedLaps = iSessionViewModels.SelectMany(session => session.SelectedReferenceLap).ToList();
			if (selectedLaps.Any() is false) return;
			List<ILapExportSettings>? exportSettings = [];
			foreach (ISessionModel iSessionModel in iSessionModels)
			{
				ILapExportSettings? lapExportSettings = IServiceHelper.GetService<ILapExportSettings>();
				// Video file names come from the first lap of the session, so every session
				// included here is expected to have at least one lap.
				lapExportSettings.SetInitialValues(RLAutomatedProcess.FfprobePath, RLAutomatedProcess.FfmpegPath,
					iSessionModel.LapModels[0].VideoFilenames.ToArray(), iSessionModel.Key, iSessionModel.SampleInterval);
				lapExportSettings.DestinationFolder = message.DestinationFolder;
				foreach (ILapModel lapModel in iSessionModel.LapModels.Where(lap => selectedLaps.Exists(selectedLap => selectedLap == lap.Key)))
				{
					ILapInfo? lapInfo = IServiceHelper.GetService<ILapInfo>();
					// Each lap is described by the local time and frequency of its first and last
					// samples, which bound the stretch of video to cut.
					lapInfo.SetInitialValues($"{Resources.Lap} {lapModel.LapNumber}",
						lapModel.SampleModels[0].GetChannelValue(VBoxChannel.LocalTime),
						(int)lapModel.SampleModels[0].GetChannelValue(VBoxChannel.Frequency),
						lapModel.SampleModels[^1].GetChannelValue(VBoxChannel.LocalTime),
						(int)lapModel.SampleModels[^1].GetChannelValue(VBoxChannel.Frequency));
					lapExportSettings.LapInfo.Add(lapInfo);
				}
				// A session with none of the selected laps is left out, so the export receives
				// only settings that have at least one lap.
				if (lapExportSettings.LapInfo.Count == 0) continue;
				exportSettings.Add(lapExportSettings);
			}
			if (exportSettings.Count == 0) return;
			// The export runs on a thread-pool thread and is not awaited; its finally clears the
			// guard when the export ends, even if it fails.
			_ = Task.Run(() =>
			{
				try { IServiceHelper.GetService<IVideoExportService>().ExportSessionVideos(exportSettings); }
				finally { isExportingSessionVideo = false; }
			});
			exportStarted = true;
		}
		finally
		{
			// Every early return above lands here and clears the flag, because no background task
			// exists that would clear it.
			if (exportStarted is false)
			{
				isExportingSessionVideo = false;
			}
		}
	}

	public void Receive(ExportReferenceLapMessage message) =>
		IServiceHelper.GetService<IReferenceLapExportService>().ExportReferenceLap(message.Value);

	// Applies the results of an automatic lap-time adjustment to the session and lap they name.
	// Whether this succeeds or throws, the finally still rebuilds that session's view model.
	public async void Receive(LapTimeAdjustmentResultsMessage message)
	{
		try
		{
			ISessionModel newReferenceLapSessionModel = iSessionService.GetSessionModel(message.Value.SessionKey, false, false);
			// First throws when the lap key is not in the session; the finally below still runs
			// before the exception leaves this async void method.
			ILapModel newReferenceLapModel = newReferenceLapSessionModel.LapModels.First(lap => lap.Key == message.Value.LapKey);
			newReferenceLapSessionModel.ReferenceLap = newReferenceLapModel.LapNumber;
			newReferenceLapModel.AutomationError = message.Value.AutomationErrorType;
			newReferenceLapModel.StartFinishTime = message.Value.StartFinish;
			// The start/finish time in the message is relative to the lap, so it is shifted by the
			// first sample's time; for example, 120.0 plus 3.5 gives 123.5.
			newReferenceLapModel.AbsoluteStartFinishTime = newReferenceLapModel.SampleModels[0].SampleTime + newReferenceLapModel.StartFinishTime;
			newReferenceLapModel.FinishTime = message.Value.Finish;
			newReferenceLapModel.ModifyFinishTimeTimeSeconds = message.Value.ModificationTime;
			newReferenceLapModel.ModifyFinishTimePercent = message.Value.ModificationPercent;
			newReferenceLapSessionModel.StartFinishLineUpdated = message.Value.UpdateStartFinishLine;
			newReferenceLapSessionModel.FinishLineUpdated = message.Value.FinishLineUpdated;
			newReferenceLapSessionModel.FinishLineUpdatedWeekOf = message.Value.FinishLineUpdatedWeekOf;
			newReferenceLapSessionModel.DataRecordingMethod = message.Value.AirborneOrGround;
			newReferenceLapSessionModel.AdjustedCircuitLatitude = message.Value.AdjustedCircuit.BaseLatitude;
			newReferenceLapSessionModel.AdjustedCircuitLongitude = message.Value.AdjustedCircuit.BaseLongitude;
			newReferenceLapSessionModel.AdjustedCircuitAltitude = message.Value.AdjustedCircuit.BaseAltitude;

			// The sessions-wide reference lap is replaced only when the session service reports
			// that the update succeeded.
			if (iSessionService.UpdateReferenceLapForSessionModel(newReferenceLapSessionModel, newReferenceLapModel))
			{
				iSessionsModel.ReferenceLap = newReferenceLapModel;
			}
		}
		finally
		{
			_ = iSessionsViewModel.UpdateSessionViewModel(message.Value.SessionKey);
		}
	}

	// Measures the distance from the split point to the start/finish line when isSeparateFinish is
	// true, or to the finish line otherwise, and compares it with the gate width in metres; with
	// no such line it returns false.
	private bool IsNearExistingLine(SplitPoint splitPoint, bool isSeparateFinish)
	{
		SplitPoint? existingLine = isSeparateFinish ? iSessionsModel.StartFinish : iSessionsModel.Finish;
		if (existingLine is null)
		{
			return false;
		}
		return splitPoint.DistanceBetween(existingLine) < iGeneralSettingsModel.GateWidthMetres;
	}

	// Shows a loading view while the reference lap is switched, the session view models are
	// refreshed and the map tracks are redrawn on the map's dispatcher; the using statement
	// disposes the hider when the handler ends.
	public async void Receive(ReferenceLapChangedMessage message)
	{		
		using ILoadingHider loadingHider = await iMainViewModel.ShowLoadingView(Resources.UpdatingReferenceLap, true);
		loadingHider.KeepLoadingHidden = true;
		iSessionService.UpdateReferenceLapForSessionKey(iSessionsViewModel.SessionViewModels, message.Value);
		await iSessionsViewModel.RefreshSessionViewModels();
		await iMapService.MapViewModel.Dispatcher.InvokeAsync(() => iMapService.MapDrivenViewModel.MapViewModel.RefreshMapTracks());
		loadingHider.KeepLoadingHidden = false;
	}
	#endregion Settings and Tooling

	#region Export Send Data
	// Looks up the session and lap that match the current reference lap and exports the requested
	// channels from that lap's file; nothing happens if either lookup fails.
	public void Receive(ExportChannelsMessage message)
	{
		(ISessionModel? sessionModel, ILapModel? lapModel) = iSessionService.GetSessionModelAndLapModelMatchingKey(iSessionsViewModel.ReferenceLapViewModel!.Key);
		if (sessionModel == null || lapModel == null) return;
		iFileService.ExportChannels(message.Value, lapModel.Path, lapModel.LapNumber);
	}

	public void Receive(ExportPitLaneMessage message)
	{
		// Unlike the channel export, a missing reference lap is checked here and makes the export
		// return early.
		if (iSessionsViewModel.ReferenceLapViewModel is null) return;
		(ISessionModel? iSessionModel, ILapModel? iLapModel) = iSessionService.GetSessionModelAndLapModelMatchingKey(iSessionsViewModel.ReferenceLapViewModel.Key);
		if (iSessionModel is null || iLapModel is null) return;
		// When no circuit is recognised, the export still runs under the localized "unrecognised"
		// name.
		string circuitName = iSessionsModel.CurrentCircuit?.Name ?? Resources.Unrecognised;
		if (iSessionsModel.PitEntrance == null || iSessionsModel.PitExit == null)
		{
			return;
		}
		// The order is fixed: entrance, entrance minus 10, exit, exit minus 10, with latitude
		// before longitude in each pair, all in minutes.
		List<(double latitude, double longitude)> pitLaneLatLongMinutes = [
			ValueTuple.Create(iSessionsModel.PitEntrance.LatitudeMinutes, iSessionsModel.PitEntrance.LongitudeMinutes),
			ValueTuple.Create(iSessionsModel.PitEntrance.LatitudeMinutesMinus10, iSessionsModel.PitEntrance.LongitudeMinutesMinus10),
			ValueTuple.Create(iSessionsModel.PitExit.LatitudeMinutes, iSessionsModel.PitExit.LongitudeMinutes),
			ValueTuple.Create(iSessionsModel.PitExit.LatitudeMinutesMinus10, iSessionsModel.PitExit.LongitudeMinutesMinus10)
		];
		iFileService.ExportPitLane(message.Value, circuitName, pitLaneLatLongMinutes);
	}

	#endregion Export Send Data
	#region Video Player

	public async void Receive(TrackSessionMarkerPositionChangedMessage message) => await TrackSessionMarkerPositionChanged(message);
	
	// Converts a distance along the lap into a time for every session and moves the video to the
	// matching point. For each session, it scans the selected lap's samples for the consecutive
	// pair whose ground distances bracket the position.
	private async Task TrackSessionMarkerPositionChanged(TrackSessionMarkerPositionChangedMessage message)
	{
		double offLineDistancePosition = message.Value;
		for (int index = 0; index < iSessionsViewModel.SessionViewModels.Count; index++)
		{
			ISessionViewModel sessionViewModel = iSessionsViewModel.SessionViewModels[index];
			ILapViewModel? selectedLapViewModel = sessionViewModel.LapViewModels.SingleOrDefault(item => item.Key == sessionViewModel.SelectedReferenceLap.FirstOrDefault());
			if (selectedLapViewModel is null) continue;
			for (int sampleIndex = 0; sampleIndex < selectedLapViewModel.SampleViewModels.Count - 1; sampleIndex++)
			{
				ISampleViewModel sampleViewModel = selectedLapViewModel.SampleViewModels[sampleIndex];
				ISampleViewModel sampleViewModelNext = selectedLapViewModel.SampleViewModels[sampleIndex + 1];
				// The position must satisfy first distance ≤ position ≤ next distance; pairs that
				// do not bracket it are skipped.
				if (!(offLineDistancePosition >= sampleViewModel.GroundDistanceDouble))
					continue;

				if (!(offLineDistancePosition <= sampleViewModelNext.GroundDistanceDouble))
					continue;

				// Linear interpolation between the pair: at 100 m and 10 s, then 120 m and 11 s, a
				// position of 110 m gives 10 + (1 / 20) × 10 = 10.5 s.
				double offLineTime = sampleViewModel.LocalTimeDouble
									 + ((sampleViewModelNext.LocalTimeDouble - sampleViewModel.LocalTimeDouble)
										/ (sampleViewModelNext.GroundDistanceDouble - sampleViewModel.GroundDistanceDouble)
										* (offLineDistancePosition - sampleViewModel.GroundDistanceDouble));

				ISessionModel? iSessionModel = iSessionService.GetSessionModel(sessionViewModel.Key, false, false);
				if (iSessionModel is null) continue;
				// In open-sessions mode with an OLC processor, the selected lap's time is taken
				// from the processor's own interpolation of local time against ground distance;
				// otherwise the session's local time is set from the linear value.
				if (iSessionModel.FilenameOlcProcessor is not null && iSessionModel.SessionMode is SessionMode.OpenSessions)
				{
					double positionTimeSeconds = iSessionModel.FilenameOlcProcessor!.Interpolate(
						VBoxChannel.LocalTime.ToString(),
						VBoxChannel.GroundDistance.ToString(),
						offLineDistancePosition);
					if (sessionViewModel.SelectedReferenceLap.Any())
					{
						ILapViewModel selectedLap = sessionViewModel.LapViewModels.Single(e => e.Key == sessionViewModel.SelectedReferenceLap[0]);
						selectedLap.CumulativeTime = positionTimeSeconds.ToString("N2");
					}
				}
				else
				{
					sessionViewModel.LocalTimeDouble = offLineTime;
				}
				// Every lap of the session, except a selected lap timed by the processor, then shows
				// the linearly interpolated time, formatted to two decimals.
				for (int lapIndex = 0; lapIndex < sessionViewModel.LapViewModels.Count; lapIndex++)
				{
					ILapViewModel lapViewModel = sessionViewModel.LapViewModels[lapIndex];
					if (lapViewModel == selectedLapViewModel && iSessionModel.FilenameOlcProcessor is not null && iSessionModel.SessionMode is SessionMode.OpenSessions) continue;
					lapViewModel.CumulativeTime = offLineTime.ToString("N2");
				}
				// Only the first bracketing pair is used for each session.
				break;
			}
		}

		// Picks the reference-lap sample whose SampleIndex equals the position truncated to an
		// integer; First throws if there is none, or if no reference lap is set.
		double localTime = iSessionsModel.ReferenceLap!.SampleModels.First(e => e.SampleIndex == (int)offLineDistancePosition).SampleTime;
		double time = iSessionsModel.ReferenceLap!.SampleModels[0].SampleTime + localTime;
		TimeSpan videoTime = TimeSpan.FromSeconds(time);
		await iVideoService.SetVideoPosition(-1, videoTime);
	}
	#endregion Video Player

	#region Data Load

	// Each progress message either processes one queued file or, when showProgressView is false,
	// ends the load; IsLoadingSessions follows the same flag.
	public async void Receive(ChangeSessionProgressMessage message)
	{
		(string usefulItemsString,
			string symbolString,
			int index,
			bool showProgressView) = message.Value;
		iSessionsModel.IsLoadingSessions = showProgressView is true;
		if (showProgressView) await RefreshDataFromDevicePage(usefulItemsString, symbolString, index);
		else await DataLoadFinished();
	}

	// Handles one step of the load, so a full load takes one message per file.
	private async Task RefreshDataFromDevicePage(string allItemsString, string symbolString, int index)
	{
		// Index 1 marks the first step: the stopwatch restarts, the device read is started and a
		// one-second pause gives the queue time to fill.
		if (index == 1)
		{
			loadVboStopwatch.Reset();
			loadVboStopwatch.Start();
			iDataService.GetDataFromDevice();
			await Task.Delay(TimeSpan.FromMilliseconds(1000));
		}
		if (!iSessionsModel.FileQueue.IsEmpty)
		{
			if (iSessionsModel.FileQueue.TryDequeue(out KeyValuePair<int, FileInfoModel> kvp))
			{
				FileInfoModel? iFileInfoModel = kvp.Value;
				int filesProcessed = (int)iSessionsModel.FilesProcessed;
				// Remaining time assumes the average time per file so far holds: 30 s for 3 of 10
				// files gives 30 / 3 × 7 = 70 s.
				TimeSpan time = filesProcessed == 0 ? TimeSpan.Zero : TimeSpan.FromSeconds(loadVboStopwatch.Elapsed.TotalSeconds / filesProcessed * (iSessionsModel.TotalFiles - filesProcessed));
				// Index modulo 4 picks one character of symbolString, so the string needs at least
				// four characters; index 6 selects the character at position 2.
				string symbol = symbolString[(index % 4)..(index % 4 + 1)];
				iSessionsModel.ProgressMessage = $"{Resources.LoadingData} {allItemsString} {symbol}\n{Resources.FileProcessed} {filesProcessed} / {iSessionsModel.TotalFiles}\n" +
					$"{Resources.TotalTime} {loadVboStopwatch.Elapsed:hh\\:mm\\:ss}\n{Resources.EstimatedTimeRemaining} {time:hh\\:mm\\:ss}";
				ISessionModel iSessionModel = IServiceHelper.GetService<ISessionModel>();
				iGraphService.InitialiseSessionModel(iSessionModel);
				// A fresh session model from the service container is prepared by the graph
				// service before the file is parsed into it.
				iSessionService.ProcessFile(iSessionModel, iFileInfoModel.Filename, iFileInfoModel.Path, iFileInfoModel.LastModified);
				iSessionsModel.NumberOfSessions = iSessionService.AddToSessionsCollection(iSessionModel);
				_ = iSessionsViewModel.AddSessionViewModel(iSessionModel);
				// The pre-increment counts the file just processed: with 3 done out of 10 this
				// becomes 4 and a progress of 40.
				double progress = Math.Round(100 * (++filesProcessed / (double)iSessionsModel.TotalFiles));
				iSessionsModel.FilesProcessed = (uint)filesProcessed;
				iSessionsModel.SessionsProcessed = progress;
				await Task.Delay(TimeSpan.FromMilliseconds(50));
			}
		}
		// The load ends once the queue is empty and at least one session view model exists.
		if (iSessionsModel.FileQueue.IsEmpty && iSessionsViewModel.SessionViewModels.Count > 0)
		{
			await DataLoadFinished();
		}
	}

	// Binds the loaded sessions, clears the loading flag and folds this load's elapsed seconds
	// into the stored average load time.
	private async Task DataLoadFinished()
	{
		string loadTime = $"{loadVboStopwatch.Elapsed:hh\\:mm\\:ss}";
		if (!string.IsNullOrEmpty(loadTime)) await iDataService.BindSessions();
		iSessionsModel.IsLoadingSessions = false;
		if (!string.IsNullOrEmpty(loadTime))
		{
			double getDataFromDeviceTime = loadVboStopwatch.Elapsed.TotalSeconds;
			// The cumulative moving average is computed with the old count, and the count is
			// raised only afterwards, so the two must stay in this order.
			iGeneralSettingsModel.AverageTimeToLoad = IServiceHelper.GetService<ICalculations>()
				.GetCumulativeMovingAverage(iGeneralSettingsModel.AverageTimeToLoad, iGeneralSettingsModel.NumberOfTimesLoaded, getDataFromDeviceTime);
			iGeneralSettingsModel.NumberOfTimesLoaded++;
		}
	}
	#endregion Data Load

	#region Others

	// Toggles one pane between full screen and the normal layout. Selecting the current view again
	// flips its full-screen state, whatever show was passed.
	public void Receive(SetCurrentViewMessage message)
	{
		(Enums.Views view, bool show) = message.Value;
		if (iMainViewModel.CurrentView == view) show = !iMainViewModel.CurrentViewIsFullScreen;

		iMainViewModel.CurrentView = view;
		iMainViewModel.CurrentShow = show;
		iMainViewModel.CurrentViewIsFullScreen = show;
		// The visible panes are recorded on the first call and whenever a view goes full screen,
		// so that leaving full screen restores that layout.
		if (iMainViewModel.PreFullScreenViewState.Count == 0 | show)
		{
			iMainViewModel.PreFullScreenViewState[Enums.Views.Graph] = iMainViewModel.DisplayGraphView;
			iMainViewModel.PreFullScreenViewState[Enums.Views.Sessions] = iMainViewModel.DisplaySessionsView;
			iMainViewModel.PreFullScreenViewState[Enums.Views.Map] = iMainViewModel.DisplayMapView;
			iMainViewModel.PreFullScreenViewState[Enums.Views.Video] = iMainViewModel.DisplayVideoView;
		}
		// Full screen shows only the chosen pane; otherwise each pane returns to its recorded
		// visibility.
		if (show)
		{
			iMainViewModel.DisplayGraphView = view is Enums.Views.Graph;
			iMainViewModel.DisplaySessionsView = view is Enums.Views.Sessions;
			iMainViewModel.DisplayMapView = view is Enums.Views.Map;
			iMainViewModel.DisplayVideoView = view is Enums.Views.Video;
		}
		else
		{
			iMainViewModel.DisplayGraphView = iMainViewModel.PreFullScreenViewState[Enums.Views.Graph];
			iMainViewModel.DisplaySessionsView = iMainViewModel.PreFullScreenViewState[Enums.Views.Sessions];
			iMainViewModel.DisplayMapView = iMainViewModel.PreFullScreenViewState[Enums.Views.Map];
			iMainViewModel.DisplayVideoView = iMainViewModel.PreFullScreenViewState[Enums.Views.Video];
		}
	}

	public void Receive(SetGateWidthMessage message)
	{
		double gateWidth = message.Value;
		// The previous width is kept as text with two decimals, and the time of the change is
		// stored in the culture's long "f" date format.
		iGeneralSettingsModel.LastGateWidth = iGeneralSettingsModel.GateWidth.ToString("F2");
		iGeneralSettingsModel.GateWidth = gateWidth;
		iGeneralSettingsModel.LastGateWidthSet = DateTime.Now.ToString("f");
		iMapViewModel.GateWidth = gateWidth;
	}

	public async void Receive(SetStartFinishMessage message)
	{
		// The update is passed as a delegate, so SaveCircuitAdjustments decides when the new line
		// is applied around saving the adjustments.
		await iMainViewModel.SaveCircuitAdjustments(() => iMainViewModel.UpdateStartFinishLine(message.Value));
	}

	public async void Receive(SetStartOfSectorMessage message) => await iMainViewModel.SaveCircuitAdjustments(() => 
		iMainViewModel.UpdateStartSectorLine(message.Value));

	public async void Receive(SetEndOfSectorMessage message)
	{
		await iMainViewModel.SaveCircuitAdjustments(() => iMainViewModel.UpdateEndSectorLine(message.Value));
	}

	// The refresh runs on a thread-pool thread and is not awaited, so its exceptions are not seen
	// here.
	public void Receive(SessionModifiedMessage message)=> _ = Task.Run(() => iMainViewModel.UpdateReferenceLapInformation());

	public void Receive(SetMapViewCourseUpMessage message) => UpdateMapViewCourseUpMode(message.Value);
	
	// Course-up mode hides the schematic map and sets mode 2; any other mode sets mode 3 and then
	// forces a redraw.
	private void UpdateMapViewCourseUpMode(bool courseUpMode)
	{
		iGeneralSettingsModel.CourseUpMode = courseUpMode;
		iMapViewModel.SchematicMapVisible = !courseUpMode;
		iMapViewModel.MapCourseUpMode = courseUpMode ? 2 : 3;
		if (courseUpMode) return;
		if (!iMapViewModel.ShowAllSessions)
		{
			// Setting the flag to true and back leaves it false but runs its setter twice, so
			// whatever reacts to the property runs again.
			iMapViewModel.ShowAllSessions = true;
			iMapViewModel.ShowAllSessions = false;
			return;
		}
		// The double toggle leaves ShowSchematicMap unchanged while its setter runs twice, for the
		// same reason.
		iMapViewModel.ShowSchematicMap = !iMapViewModel.ShowSchematicMap;
		iMapViewModel.ShowSchematicMap = !iMapViewModel.ShowSchematicMap;
	}

	public void Receive(SessionSelectionChangedMessage message) => iSessionService.UpdateReferenceLapForSelectedSessions(iSessionsViewModel.SessionViewModels);

	public void Receive(RequestIdealLapVideoMessage message) => RequestIdealLapVideo(message);

	// A null key asks for a whole ideal-lap video, which is made only in sessions mode with more
	// than one session; a key of zero or more makes a video for that key in sessions mode; every
	// other case does nothing.
	private void RequestIdealLapVideo(RequestIdealLapVideoMessage message)
	{
		int? key = message.Value;
		switch (key.HasValue)
		{
			case false when
				iSessionsViewModel.SessionViewModels.Count > 1 && iGeneralSettingsModel.SessionMode is SessionMode.Sessions:
				iVideoService.CreateIdealLapVideo(null);
				break;
			case true when key > -1 && iGeneralSettingsModel.SessionMode is SessionMode.Sessions:
				iVideoService.CreateIdealLapVideo(key);
				break;
		}
	}

	public void Receive(ResetReferenceLapMessage message)
	{
		iSessionService.ResetReferenceLap();
	}

	public async void Receive(SetSectorToSplitPointMessage message)
	{
		// The split point and sector index are passed together to the main view model inside the
		// same save wrapper as the line updates.
		await iMainViewModel.SaveCircuitAdjustments(() => iMainViewModel.AssignSplitPointToSector(message.Value.splitPoint, message.Value.sectorIndex));
	}
	#endregion Others
}
