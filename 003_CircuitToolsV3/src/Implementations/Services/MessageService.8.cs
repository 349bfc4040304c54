/*
 * Handles user actions for comparing laps: it caps how many laps can be selected, rebuilds laps
 * when the start/finish line moves, refreshes ideal laps and their videos, loads a recorded
 * circuit outline, switches the sector mode and recalculates deltas against a new reference lap.
 * The handlers share the project model, main view model and settings, and work through the lap,
 * map, video and sector services. Work that touches view models or dispatcher-bound services runs
 * on the WPF UI thread. The selection handler ends with map redraw, then GPS position, then video
 * position, and the ideal-lap refresh reuses it.
 */
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Implementations.Views;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using CircuitToolsV3.Properties;
using CommunityToolkit.Mvvm.Messaging;
using Melmevo.DataSource;
using Melmevo.FileRoutines;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace CircuitToolsV3.Implementations.Services;

public partial class MessageService :
   ServiceBase, IMessageService, IInitializeService,
   IRecipient<g7Ndwbegonsuc>,
   IRecipient<g7Ndwbegonsud>,
   IRecipient<g7Ndwbegonsue>,
   IRecipient<g7Ndwbegonsug>,
   IRecipient<g7Ndwbegonsuh>,
   IRecipient<SyncTokenMessage>,
   IRecipient<g7Ndwbegonsum>,
   IRecipient<g7Ndwbegonsva>,
   IRecipient<g7Ndwbegonsxk>,
   IRecipient<g7Ndwbegonsuo>,
   IRecipient<g7Ndwbegonsup>,
   IRecipient<g7Ndwbegonsuq>,
   IRecipient<g7Ndwbegonsut>,
   IRecipient<g7Ndwbegonsvc>,
   IRecipient<FolderPathMessage>,
   IRecipient<g7Ndwbegonsve>,
   IRecipient<g7Ndwbegonsvf>,
   IRecipient<g7Ndwbegonsvh>,
   IRecipient<g7Ndwbegonsvj>,
   IRecipient<VideoPlayerChangedMessage>,
   IRecipient<g7Ndwbegonsvy>,
   IRecipient<g7Ndwbegonswa>,
   IRecipient<g7Ndwbegonswc>,
   IRecipient<g7Ndwbegonswh>,
   IRecipient<ResetReferenceLapMessage>,
   IRecipient<g7Ndwbegonswj>,
   IRecipient<g7Ndwbegonswk>,
   IRecipient<NullableBoolChangedMessage>,
   IRecipient<SectorClearMessage>,
   IRecipient<g7Ndwbegonswo>,
   IRecipient<g7Ndwbegonswp>,
   IRecipient<g7Ndwbegonsws>,
   IRecipient<g7Ndwbegonswt>,
   IRecipient<SplitPointMessage>,
   IRecipient<RegionChangeMessage>,
   IRecipient<SectorGenerationModeMessage>,
   IRecipient<g7Ndwbegonsxg>,
   IRecipient<g7Ndwbegonsxh>,
   IRecipient<g7Ndwbegonsxi>,
   IRecipient<g7Ndwbegonsxo>,
   IRecipient<g7Ndwbegonsxp>,
   IRecipient<SplitPointListMessage>,
   IRecipient<g7Ndwbegonsxr>,
   IRecipient<g7Ndwbegonsvg>,
   IRecipient<g7Ndwbegonsxs>,
   IRecipient<g7Ndwbegonsxt>,
   IRecipient<g7Ndwbegonsxu>
{
    private async Task SetLapSelectionAsync(ILapViewModel iLapViewModel, long newCurrentCombinedTimeMilliseconds)
    {
        // Once more than six laps are selected, the lap passed in is deselected, which undoes the
        // selection, and nothing is redrawn.
        if (_lapService.GetSelectedLapCount() > 6)
        {
            if (!IServiceHelper.GetService<IGeneralSettingsModel>().IsInTestMode)
            {
                // If there is no main window, the warning is skipped but the lap is still
                // deselected.
                Window? iWindow = System.Windows.Application.Current.MainWindow;
                if (iWindow != null)
                {
                    string errorMsg = string.Format(Resources.MaximumLapsReachedMessage, 6);
                    _ = System.Windows.MessageBox.Show(iWindow, errorMsg, Resources.MaximumLapsReachedTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            iLapViewModel.IsSelected = false;
            return;
        }
        // InvokeAsync<Task> gives a dispatcher operation that wraps a Task. The first await yields
        // the inner Task and the second waits for it, so this method returns only after the map,
        // GPS and video updates have all finished.
        await await System.Windows.Application.Current.Dispatcher.InvokeAsync<Task>(async () =>
        {
            await _mapService.RedrawLapAsync(iLapViewModel.Key);
            await SetGpsPositionManuallyAsync(iLapViewModel, newCurrentCombinedTimeMilliseconds);
            await _videoService.SetVideoPositionManuallyAsync();
        });
    }

    private async Task ChangeStartFinishAsync(SplitPoint newStartFinish, SplitPoint? newFinish, bool forceLapRecreation = false)
    {
        // Nothing happens unless the split points differ from those stored or recreation is
        // forced. A null finish compared with a null stored finish counts as no change.
        if (forceLapRecreation || _projectModel.StartFinish != newStartFinish || _projectModel.Finish != newFinish)
        {
            _projectModel.StartFinish = newStartFinish;
            _projectModel.Finish = newFinish;
            ResetLapSelection();
            _mainViewModel.ReferenceLapAlwaysFastest = true;

            // Custom lap data is cleared on every session, so the laps are rebuilt only from the
            // new split points.
            foreach (ISessionModel item in _projectModel.SessionModels)
            {
                item.CustomLapData = null;
            }
            await RecreateLapsAsync(newStartFinish, newFinish, forceLapRecreation);
            RefreshAfterLapRecreation();
        }
    }

    private async Task UpdateSelectedLapsAsync()
    {
        // UpdateSelectedLaps is always marshalled onto the UI thread.
        await ServiceBase.InvokeOnUiThreadAsync(new Action(UpdateSelectedLaps));
    }

    private async Task RefreshIdealLapsAsync()
    {
        // With auto-generation off, stale ideal-lap videos are only marked here, not rebuilt.
        if (!_settingsModel.AutogenerateIdealLap)
        {
            // The null session argument gives the filename that is compared with the project-wide
            // ideal lap.
            string? incomingVideoFilename = _videoService.GetExpectedVideoFilename(null, true);
            //    If the incoming video filename is different to the current ideal path, force a recreation.
            if (!String.IsNullOrEmpty(incomingVideoFilename) &&
                _projectModel.IdealLapModel != null &&
                !String.Equals(_projectModel.IdealLapModel.VideoFilenames[0], incomingVideoFilename))
            {
                // Only the first video filename is compared and replaced, here and for each
                // session below.
                _projectModel.IdealLapModel.VideoFilenames[0] = htDxNciebmpru.IdealPlaceholderPath;
            }
            foreach (ISessionModel iSessionModel in _projectModel.SessionModels)
            {

                // Sessions with no expected video or no ideal lap are skipped.
                string? iVideoFilename = _videoService.GetExpectedVideoFilename(iSessionModel, true);
                if (String.IsNullOrEmpty(iVideoFilename))
                {
                    continue;
                }
                if (iSessionModel.IdealLapModel == null)
                {
                    continue;
                }
                if (!String.Equals(iSessionModel.IdealLapModel.VideoFilenames[0], iVideoFilename))
                {
                    iSessionModel.IdealLapModel.VideoFilenames[0] = htDxNciebmpru.IdealPlaceholderPath;
                    // The session view model is found by reference identity with the session
                    // model, not by equality.
                    ILapViewModel? iLapViewModel = _mainViewModel.SessionViewModels.FirstOrDefault(x => ReferenceEquals(x.Key.SessionModel, iSessionModel))?.IdealLapViewModel;
                    if (iLapViewModel != null && iLapViewModel.IsSelected)
                    {
                        // A selected ideal lap whose video was replaced is deselected and passed
                        // through the selection path with time zero, so the map, GPS and video
                        // views are refreshed.
                        _mainViewModel.SessionViewModels.FirstOrDefault(x => ReferenceEquals(x.Key.SessionModel, iSessionModel))!.IdealLapViewModel!.IsSelected = false;
                        // Await so nothing else changes before it's set
                        await SetLapSelectionAsync(_mainViewModel.SessionViewModels.FirstOrDefault(x => ReferenceEquals(x.Key.SessionModel, iSessionModel))!.IdealLapViewModel!, 0);
                    }
                }
            }
        }
        //    Recalculate the delta lines
        IServiceHelper.GetService<ISectorGenerator>().ForAllSessions();
        // Lap deltas are updated only after the sector generator has processed all sessions.
        _lapService.UpdateLapDeltasForSessionView();
        //    Recreate the sector times
        _sectorService.ResetSectorBar();
        // The sector bar is reset before it is rebuilt.
        _sectorService.UpdateSectorBar();
        //    Recreate the video
        if (_settingsModel.AutogenerateIdealLap)
        {
            // One video is built per session index, then one more with no index. The returned
            // tasks are discarded, so this method returns before the videos are done.
            for (var i = 0; i < _mainViewModel.SessionViewModels.Count; i++)
            {
                _ = _videoService.CreateIdealLapVideo(i);
            }
            _ = _videoService.CreateIdealLapVideo();
        }
    }

    private async Task LoadCircuitLayoutAsync(FolderPathMessage message)
    {
        MelmevoDataFile.ParsedData? parsedFile;
        // If the file does not load, the stored layout is left unchanged but the map is still
        // redrawn.
        parsedFile = IServiceHelper.GetService<IFileService>().LoadCirFile(message.Value);
        if (parsedFile != null)
        {
            // The sample count comes from the satellite list when there is one, otherwise from the
            // latitude list.
            int count = parsedFile.Data.Satellites?.Count ?? parsedFile.Data.LatitudeMinutes.Count;
            List<Point> points = [];
            for (int i = 0; i < count; i++)
            {
                // Samples with fewer than four satellites are dropped; for example, satellites [5,
                // 3, 4] keep samples 0 and 2. Without satellite data every sample is kept.
                if (parsedFile.Data.Satellites == null || parsedFile.Data.Satellites[i] >= 4)
                {
                    // Latitude is negated because WPF's Y axis grows downward, so north is drawn
                    // at the top.
                    points.Add(new Point(parsedFile.Data.LongitudeMinutes[i], -parsedFile.Data.LatitudeMinutes[i]));
                }
            }
            // An empty result keeps the previous layout rather than clearing it.
            if (points.Count > 0)
            {
                _projectModel.UserDefinedCircuitLayoutSamples = points;
            }
        }
        await _mapService.RedrawMapAsync(true);
    }

    private async Task ChangeSectorGenerationModeAsync(SectorGenerationModeMessage message)
    {
        _settingsModel.SectorGenerationMode = message.Value;
        // The new mode is saved before the sectors are regenerated, and the map applies settings
        // before it refreshes.
        _settingsService.SaveSettings();
        await RegenerateSectorsAsync();
        _mapService.ApplySettings();
        await _mapService.RefreshMapAsync();
    }

    private async Task UpdateReferenceLapAsync(ILapViewModel referenceLapViewModel)
    {
        (ISessionModel? iSessionModel, ILapModel? iLapModel) = _lapService.GetSessionModelAndLapModelMatchingKey(referenceLapViewModel.Key);

        // Alignment and the session-view deltas run even when the key matches no lap.
        await _lapService.AlignLaps();
        _lapService.UpdateLapDeltasForSessionView();

        //    Recreate the delta lines
        if (iLapModel != null && iSessionModel != null)
        {
            // The comparison set copies the session's laps, then adds the session ideal lap and
            // the project-wide ideal lap when they exist.
            List<ILapModel> comparisonLaps = [.. iSessionModel.LapModels];
            if (iSessionModel.IdealLapModel != null)
            {
                comparisonLaps.Add(iSessionModel.IdealLapModel);
            }
            if (_projectModel.IdealLapModel != null)
            {
                comparisonLaps.Add(_projectModel.IdealLapModel);
            }
            _lapService.UpdateLapDeltasForGraphView(iLapModel, comparisonLaps);
        }
    }
}
