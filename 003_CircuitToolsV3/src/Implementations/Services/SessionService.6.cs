/*
 * Registers recorded sessions with the app, sets up lap timing for them and keeps lap deltas
 * current. A session model becomes a view model whose laps are coloured, compared against the
 * reference lap and joined to the shared session list, and the summary laps are rebuilt from it.
 * Parsing a session sets the timing gates, then lap generation is run and the session's lap view
 * models are rebuilt. Laps the map still shows but the session no longer has are then removed.
 * Changes to shared collections go through RunOnUiThread, and gate settings are always written to
 * Global.Instance before CalculateVirtualGateInformation runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Policy;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using Melmevo.DataSource;
using Melmevo.FileRoutines;
using Melmevo.FileRoutines.MelmevoDataFile;
using Melmevo.LapTiming;
using CircuitToolsV3.Properties;
using System.Linq;
using Melmevo.Geodetics;

namespace CircuitToolsV3.Implementations.Services;

public partial class SessionService : ServiceBase, ISessionService
{
    #region Methods

    public ISessionViewModel AddSessionViewModel(ISessionModel sessionModel)
    {
        ISessionViewModel sessionViewModel = sessionModel.ToViewModel();

        (string, int) fastestLapKeyAndIndex = GetFastestLapKeyAndIndex(sessionViewModel);

        // Colours are assigned before the ideal lap handling below, so the ideal lap's orange or
        // purple colour overrides whatever it got here.
        sessionViewModel.AssignColoursToLaps();

        (ILapModel? referenceLapModel, ILapViewModel? referenceLapViewModel) = GetReferenceLapModelAndViewModel(sessionModel, sessionViewModel: sessionViewModel);

        if (referenceLapModel != null)
        {
            // Deltas are only computed when a reference lap exists; otherwise laps keep the Delta
            // values that came from ToViewModel.
            UpdateLapDeltas(sessionViewModel, referenceLapModel);
        }

        SelectFastestLap(sessionViewModel);

        SetReferenceLapModel(referenceLapModel, false);

        sessionViewModel.IdealLapViewModel = sessionModel.IdealLapModel?.ToViewModel();

        // With an ideal lap present, every recorded lap's delta is overwritten with
        // Global.TimeWithMilliSeconds.Value, replacing any deltas computed above, and the ideal
        // lap gets zero.
        if (sessionViewModel.IdealLapViewModel != null)
        {
            sessionViewModel.IdealLapViewModel.IsSelected = true;

            foreach (ILapViewModel lapViewModel in sessionViewModel.LapViewModels)
            {
                lapViewModel.Delta = Global.TimeWithMilliSeconds.Value;
            }

            // The ideal lap is shown orange when it is also the reference lap and purple
            // otherwise.
            sessionViewModel.IdealLapViewModel.DisplayColour = sessionViewModel.IdealLapViewModel.IsReferenceLap ? Colors.Orange : Colors.Purple;
            sessionViewModel.IdealLapViewModel.Delta = 0;
        }

        AdjoinChronologicalSessionViewModels(sessionViewModel);

        RefreshGlobalSummaryViewData(sessionViewModel);

        return sessionViewModel;
    }

    private void RefreshGlobalSummaryViewData(ISessionViewModel iSessionViewModel)
    {
        // The whole rebuild runs on the UI thread because it clears and refills
        // AppData.SummaryLapViewModels, which is shared with the views.
        RunOnUiThread(() =>
        {
            List<ILapViewModel> selectedSummaryLaps = [];

            // Ideal laps
            if (iSessionViewModel.IdealLapViewModel != null)
            {
                selectedSummaryLaps.Add(iSessionViewModel.IdealLapViewModel);
            }

            // We only want to show the 'cumulative' ideal lap if there is more than one session viewModel
            if (AppData.SessionViewModels.Count > 1 && AppData.IdealLapViewModel != null)
            {
                selectedSummaryLaps.Add(AppData.IdealLapViewModel);
            }

            // Among laps flagged IsFastest, the one with the shortest Duration is taken; when none
            // are flagged, MinBy returns null and no fastest entry is added.
            ILapViewModel? fastestLapViewModel = iSessionViewModel.LapViewModels.Where(l => l.IsFastest).MinBy(l => l.Duration);

            // Fastest lap
            if (fastestLapViewModel != null)
            {
                selectedSummaryLaps.Add(fastestLapViewModel);
            }

            // The summary is cleared and refilled rather than edited, so it always reflects only
            // the session just passed in.
            AppData.SummaryLapViewModels.Clear();
            selectedSummaryLaps.ForEach(AppData.SummaryLapViewModels.Add);
        });
    }

    private void AdjoinChronologicalSessionViewModels(ISessionViewModel sessionViewModel)
    {
        // The lookup and the index are computed on the calling thread, before the UI-thread update
        // runs.
        ISessionViewModel? existingSessionViewModel = AppData.SessionViewModels.FirstOrDefault(s => string.Equals(s.Key, sessionViewModel.Key));

        // When no session shares the key, IndexOf receives null and returns -1.
        int indexOfExistingViewModel = AppData.SessionViewModels.IndexOf(existingSessionViewModel);

        RunOnUiThread(() =>
        {
            // A new key is appended at the end; a known key replaces the old view model at the
            // same position, so the list order is kept.
            if (indexOfExistingViewModel == -1)
            {
                AppData.SessionViewModels.Add(sessionViewModel);
                return;
            }

            AppData.SessionViewModels[indexOfExistingViewModel] = sessionViewModel;
        });
    }

    /// <summary>
    /// Runs synchronously and returns an already completed task.
    /// </summary>
    [Obsolete(Melmevo.Debugging.CommonErrors.TalkToRL)]
    public Task CreateAvailableCircuitModelsAsync()
    {
        // Create all available circuit models
        AppData.AvailableCircuitModels.Clear();

        string[] files = [.. Directory.EnumerateFiles(CircuitHelpers.GetCircuitUserPath(true), Internal.SearchFilter, SearchOption.TopDirectoryOnly)];

        if (files.Length == 0)
        {
            return Task.CompletedTask;
        }

        // The third-party check is made once, before the loop, not per file.
        bool shouldCheckThirdPartyRaceTech = IsThirdPartyRaceTechActive();

        foreach (string fullFilePath in files)
        {
            // New
            ICircuitModel? circuitModel = CircuitHelpers.UseCircuitFile(fullFilePath, circuitUsageType: MelmevoDataFile.File.GetCircuitUsageType(fullFilePath), isThirdParty: false);

            if (circuitModel != null)
            {
                AppData.AvailableCircuitModels.Add(circuitModel);
            }

            // Third party - RaceTech - etc
            if (shouldCheckThirdPartyRaceTech)
            {
                foreach (ICircuitModel thirdPartyCircuitModel in CircuitHelpers.GetThirdPartyDataBaseCircuitModels(fullFilePath))
                {
                    AppData.AvailableCircuitModels.Add(thirdPartyCircuitModel);
                }
            }
        }

        return Task.CompletedTask;
    }

    public async Task ProcessGeneralSession(ParsedData parsedData, ISessionModel iSessionModel)
    {
        ICircuitService circuitService = IServiceHelper.GetService<ICircuitService>();
        ILapService lapService = IServiceHelper.GetService<ILapService>();

        SplitPoint? newStartFinish;
        SplitPoint? newFinish;

        (newStartFinish, newFinish) = circuitService.UseSavedGpsBeaconLocationsIfPresent(parsedData.Sections);

        // The start/finish point is always the first split; the finish point is added only when a
        // separate one was saved.
        Collection<SplitPoint> splitPoints = [newStartFinish];

        if (newFinish != null)
        {
            splitPoints.Add(newFinish);
        }


        // The splits and gate width must be in place before CalculateVirtualGateInformation, which
        // reads them.
        Global.Instance.Splits = new(splitPoints);

        Global.Instance.GateWidthMetres = (DistanceMetres)AppSettings.GateWidthMetres;

        LapTiming.CalculateVirtualGateInformation();

        LapData? lapData = circuitService.GetLapData(parsedData);

        // With a current circuit, distance from start/finish is generated from these splits;
        // without one, sector generation is switched to MaxSpeed.
        if (AppState.CurrentCircuit != null)
        {
            iSessionModel.CustomLapData = lapData;
            GenerateDistanceFromSf(splitPoints);
        }
        else
        {
            iSessionModel.CustomLapData = lapData;

            // Don't mind overriding whatever generation mode was used before - because we know we're
            // processing multiple sessions. This is only to catch sessions without any laps-
            // which will then use max speed to generate potential laps.
            AppSettings.SectorGenerationMode = SectorGenerationMode.MaxSpeed;
        }

        {
            lapService.CreateLaps(iSessionModel, parsedData, out bool lapsDetected, out _, false /*detectNewCircuit*/);

            // Null CustomLapData counts as Static, because a null LapCount fails the comparison.
            AppSettings.SessionMode = iSessionModel.CustomLapData?.LapCount > 0 ? SessionMode.Laps : SessionMode.Static;

            // If no laps were found then create a single 'lap' for the whole session (i.e. recording a sesison static)
            if (!lapsDetected)
            {
                lapService.CreateWholeSessionLapModel(iSessionModel, parsedData, out _);
            }

            // An existing view model with the same key is reused; otherwise AddSessionViewModel
            // builds one and also registers it in AppData.SessionViewModels.
            ISessionViewModel iSessionViewModel = AppData.SessionViewModels.FirstOrDefault(s => string.Equals(s.Key, iSessionModel.Key)) ?? AddSessionViewModel(iSessionModel);

            // The lap collection is changed directly when already on the UI thread and marshalled
            // there otherwise; the same pattern is used for each add below.
            if (IsOnUiThread)
            {
                iSessionViewModel.LapViewModels.Clear();
            }
            else
            {
                await RunOnUiThread(iSessionViewModel.LapViewModels.Clear);
            }

            foreach (ILapModel iLapModel in iSessionModel.LapModels)
            {
                ILapViewModel? iLapViewModel = iLapModel.ToViewModel();

                if (iLapViewModel != null)
                {
                    if (IsOnUiThread)
                    {
                        iSessionViewModel.LapViewModels.Add(iLapViewModel);
                    }
                    else
                    {
                        await RunOnUiThread(() => iSessionViewModel.LapViewModels.Add(iLapViewModel));
                    }
                }
            }

            // The fastest lap is selected only after the lap list has been rebuilt, so the
            // selection refers to the new laps.
            SelectFastestLap(iSessionViewModel);

            // Remove laps from the map that no longer belong to this session
            List<string> mapLapKeys = IServiceHelper.GetService<IMapViewModel>().LapModels.Select(l => l.Item1.Key).ToList();
            List<string> sessionLapKeys = iSessionModel.LapModels.Select(l => l.Key).ToList();
            // For example, with laps A, B and C on the map and the session holding A and C, only B
            // is removed; Except also drops duplicate keys.
            List<string> surplusLapKeys = mapLapKeys.Except(sessionLapKeys).ToList();
            IMapService iMapService = IServiceHelper.GetService<IMapService>();

            // The removals are awaited, so the method returns only once the map has been updated.
            await RunOnUiThread(() =>
            {
                foreach (string surplusLapKey in surplusLapKeys)
                {
                    iMapService.RemoveLapFromMap(surplusLapKey);
                }
            });

            return;
        }
    }

    public async Task ReloadAllSessions()
    {
        foreach (ISessionViewModel sessionViewModel in AppData.SessionViewModels)
        {
            SelectFastestLap(sessionViewModel);
        }

        // The stored reference lap is cleared first, so the lookup below determines it afresh.
        SetReferenceLapModel(null);

        (ILapModel? iReferenceLapModel, ILapViewModel? iLapViewModel) = GetReferenceLapModelAndViewModel();

        // In All mode the reference lap's view model is also marked selected.
        if (AppSettings.SessionMode == SessionMode.All && iLapViewModel != null)
        {
            iLapViewModel.IsSelected = true;
        }

        // The gates are rebuilt from the reference split points before sectors are regenerated for
        // every session.
        Global.Instance.Splits = new(AppState.ReferenceSplitPoints);

        Global.Instance.GateWidthMetres = (DistanceMetres)AppSettings.GateWidthMetres;

        LapTiming.CalculateVirtualGateInformation();

        IServiceHelper.GetService<ISectorGenerator>().ForAllSessions();

        AssignColoursToSectors();

        // The lap deltas are recalculated against the reference lap found above, and the selected
        // session's fastest lap, the sector page and the timeless mapping are refreshed.
        UpdateLapDeltasForSessionView(iReferenceLapModel);

        if (iReferenceLapModel != null)
        {
            await AlignLaps();
        }
    }

    public void UpdateLapDeltasForGraphView(ILapModel? iReferenceLapModel, List<ILapModel>? selected)
    {
        IServiceHelper.GetService<IGraphViewModel>().UpdateLapDeltasForGraphView(iReferenceLapModel, selected);
    }

    public void UpdateLapDeltasForSessionView(ILapModel? referenceLap = null)
    {
        // Sessions are processed in parallel, while laps within one session are updated one after
        // another on that session's worker.
        Parallel.ForEach(AppData.SessionViewModels, sessionViewModel =>
        {
            foreach (ILapViewModel lapViewModel in sessionViewModel.LapViewModels)
            {
                if (referenceLap != null)
                {
                    UpdateLapDelta(lapViewModel, referenceLap, AppSettings.CalculateDeltaInTermsOf);
                }
            }
        });

        GetReferenceLapModelAndViewModel(referenceLap);

        // Only the session at AppState.SelectedSessionIndex has its fastest lap selected again
        // here.
        SelectFastestLap(AppData.SessionViewModels.ElementAtOrDefault(AppState.SelectedSessionIndex)!);

        IServiceHelper.GetService<ISectorPageController>().UpdateLapDeltasForSectorPageAsync(referenceLap!);

        UpdateTimelessMapping(referenceLap);
    }

    #endregion Methods
}
