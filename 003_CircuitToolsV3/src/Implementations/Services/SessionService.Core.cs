using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Implementations.Models;
using CircuitToolsV3.Implementations.ViewModels;
using CircuitToolsV3.Interfaces;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Messages;
using System.Windows.Media;

namespace CircuitToolsV3.Implementations.Services;

public partial class SessionService : ServiceBase, ISessionService
{
    private IGeneralSettingsModel generalSettingsModel;
    private ISessionsModel sessionsModel;
    private ISessionsViewModel sessionsViewModel;
    private IMainViewModel mainViewModel;

    public SessionService(
        IGeneralSettingsModel iGeneralSettingsModel,
        ISessionsModel iSessionsModel,
        ISessionsViewModel iSessionsViewModel,
        IMainViewModel iMainViewModel)
    {
        generalSettingsModel = iGeneralSettingsModel;
        sessionsModel = iSessionsModel;
        sessionsViewModel = iSessionsViewModel;
        mainViewModel = iMainViewModel;
    }

    public void AddSessionModel(ISessionModel iSessionModel)
    {
        sessionsModel.SessionModels.Add(iSessionModel);
    }

    public void RemoveSessionModel(ISessionViewModel iSessionViewModel)
    {
        string key = iSessionViewModel.Key;

        if (sessionsViewModel.SessionViewModels.Remove(iSessionViewModel) == false)
            return;

        // Check if any of the laps in this iSessionViewModel are referenced... (e.g. in ReferenceLapViewModel)
        if (sessionsViewModel.ReferenceLapViewModel != null && iSessionViewModel.LapViewModels.Contains(sessionsViewModel.ReferenceLapViewModel))
            sessionsViewModel.ReferenceLapViewModel = null;

        ISessionModel? sessionModel = sessionsModel.SessionModels.Find(x => string.Equals(x.Key, key));
        if (sessionModel == null)
            return;
        
        sessionsModel.SessionModels.Remove(sessionModel);

        // If the count is above 1, we don't need to clear the Circuit or Layouts...
        if (sessionsModel.SessionModels.Count > 1)
            return;
            
        // ...if it's 1 we need to remove the IdealLap viewmodel ...
        if (sessionsModel.SessionModels.Count == 1)
        {
            var summaryIdealLapViewModel = sessionsViewModel.SummaryLapViewModels.FirstOrDefault(x => x.IsIdealLap);

            if (summaryIdealLapViewModel != null)
                sessionsViewModel.SummaryLapViewModels.Remove(summaryIdealLapViewModel);

            return;
        }

        // ...and if it's 0 we clear the Circuit and Layouts
        mainViewModel.CurrentCircuit = null;
        mainViewModel.AvailableCircuitLayouts?.Clear();

        // If this is a Multi-Session, change back to Laps mode
        generalSettingsModel.SessionMode = SessionMode.Laps;
    }

    public void ResetLapAlignment()
    {
        foreach (var sessionModel in sessionsModel.SessionModels)
        foreach (var lapModel in sessionModel.LapModels)
            lapModel.IsAligned = false;
    }

    public void UpdateLapDeltasForSessionView()
    {
        var (_, referenceLapViewModel) = GetReferenceLapModelAndViewModel();

        foreach (var iSessionViewModel in sessionsViewModel.SessionViewModels)
        {
            // Find the corresponding sessionModel (Key's should match...)
            var iSessionModel = sessionsModel.SessionModels.FirstOrDefault(x => x.Key == iSessionViewModel.Key);

            if (iSessionModel == null) 
                continue;

            var includeTimeDiff = iSessionViewModel.LapViewModels.Any(x => !x.IsIdealLap && !x.IsMultiLap);

            // First update the iReferenceLapViewModel (It's also contained in Sessions ViewModel) so that the
            // deltas are relative to the new reference lap.
            List<ILapViewModel> lapViewModels = iSessionViewModel.LapViewModels.ToList();
            if (iSessionViewModel.IdealLapViewModel != null)
                lapViewModels.Add(iSessionViewModel.IdealLapViewModel);

            if (sessionsViewModel.SessionViewModels.Count > 1 && sessionsViewModel.IdealLapViewModel != null)
                lapViewModels.Add(sessionsViewModel.IdealLapViewModel);

            var updatedLapViewModels = new ConcurrentQueue<ILapViewModel>(lapViewModels);
            
            foreach (var iLapViewModel in updatedLapViewModels)
            {
                var duration = iLapViewModel.Duration;
                
                iLapViewModel.Delta = duration - referenceLapViewModel?.Duration ?? 0;

                // Now find the corresponding lapModel and update the properties
                var iLapModel = GetLapModel(iLapViewModel.Key);

                if (iLapModel is null) 
                    continue;
                    
                iLapViewModel.RefreshLap(iLapModel, includeTimeDiff);
                iLapViewModel.RefreshSectors();

                var name = iLapViewModel.DisplayName.Replace("Lap", string.Empty).Trim();

                var deltaOutput = $"|{name}|{iLapModel.Duration:F2}|";
                foreach (var sectorValue in iLapModel.SectorTimesSectorToSector)
                    deltaOutput += $"{sectorValue:F2}|";
            }

            if (updatedLapViewModels.Any())
            {
                // Optional: Build a header string from the sector count of the first lap.
                var header = "|Lap|Time|";
                for (var i = 0; i < updatedLapViewModels.First().SectorTimes.Count; i++)
                    header += $"S{i + 1}|";
            }
        }
    }

    public void UpdateLapDeltasForGraphView(ILapModel iReferenceLapModel, List<ILapModel> iLapModels)
    {
        // For each of the lapModels, update the session and add or update the reference Lap delta channel

        // First we need to drop the OLD DELTA Channel. (Otherwise we'll get lots of Diff-X! channels
        foreach (var lapModel in iLapModels)
            lapModel.ResetDeltaChannel();
        
        if (generalSettingsModel.GraphMode == GraphMode.Time)
            return; // No need to update lap deltas.
         
        string deltaLateral = LocalizationService.Instance["ChannelName_Delta"] ?? string.Empty;

        // Now update the Session channels & velocity channels for display on the graphs...
        foreach (var iLapModel in iLapModels)
        {
            // ReSharper disable once InvertIf
            if (iLapModel != iReferenceLapModel)
            {
                double lastValue = 0.0;

                int limit = Math.Min(iLapModel.DeltaChannel.Count, iLapModel.SampleModels.Count);
                
                for (int i = 0; i < limit; i++)
                {
                    var value = iLapModel.DeltaChannel[i];
                    iLapModel.SampleModels[i].SetCalculatedChannel(iLapModel.Session, deltaLateral, value, "s");
                    lastValue = value;
                }

                // Fill any extra samples with the last valid value (or 0.0)
                for (int i = limit; i < iLapModel.SampleModels.Count; i++)
                    iLapModel.SampleModels[i].SetCalculatedChannel(iLapModel.Session, deltaLateral, lastValue, "s");

                if (iLapModel.SampleModels.Count > 0)
                    iLapModel.SampleModels[0].SetCalculatedChannel(iLapModel.Session, deltaLateral, 0.0, "s");
            } // if lap is different to reference lap...
        }
    }

    public void UpdateSessionsSummaryData(ISessionViewModel iSessionViewModel)
    {
        InvokeOnUiThreadAsync(() =>
        {

        });
    }

    public ISessionViewModel AddSessionViewModel(ISessionModel iSessionModel)
    {
        // Create viewModels from models
        ISessionViewModel sessionViewModel = IServiceHelper.GetService<ISessionViewModel>();

        sessionViewModel.DisplayName = iSessionModel.DisplayName;
        sessionViewModel.Key = iSessionModel.Key;
        
        var lapViewModels = iSessionModel.LapModels.Select(x => x.ToViewModel(LapType.Normal)).ToList();

        sessionViewModel.LapViewModels = new(lapViewModels);
        sessionViewModel.IdealLapViewModel = iSessionModel.IdealLapModel?.ToViewModel(LapType.Ideal);

        sessionViewModel.IsSelected = true; // For testing...

        var indexOfExistingViewModel = sessionsViewModel.SessionViewModels.Select((x, i) => (x.Key, i)).ToList().FindIndex(m => string.Equals(m.Key, sessionViewModel.Key));

            // Check here to see whether the sessionViewModel is already registered with the collection and replace it

        Application.Current.Dispatcher.Invoke(() =>
        {
            // Add the sessionViewModel to the SessionViewModels collection
            if (indexOfExistingViewModel != -1)
                sessionsViewModel.SessionViewModels[indexOfExistingViewModel] = sessionViewModel;
            else
                sessionsViewModel.SessionViewModels.Add(sessionViewModel);
        });

        return sessionViewModel;
    }

    public void SelectFastestLap(ISessionViewModel iSessionViewModel)
    {
        // Get Corresponding Model
        var iSessionModel = sessionsModel.SessionModels.FirstOrDefault(x => x.Key == iSessionViewModel.Key);

        // Get fastest Lap...
        if (iSessionModel == null || iSessionModel.LapModels.All(x => x.IsWholeSession()))
            return;

        var iLapModel = iSessionModel.LapModels.Where(x => !x.IsWholeSession()).MinBy(x => x.Duration);
        var lapViewModels = new ConcurrentQueue<ILapViewModel>(iSessionViewModel.LapViewModels);

        // Select it in sessions
        foreach (var lapViewModel in lapViewModels)
        {
            if (string.Equals(lapViewModel.Key, iLapModel?.Key))
                lapViewModel.IsSelected = lapViewModel.IsFastestLap = true;
        }
    }

    public void SetLapViewModelDurationSectorTimes(ISessionViewModel iSessionViewModel, ISessionModel iSessionModel)
    {
        var lapViewModels = new ConcurrentQueue<ILapViewModel>(iSessionViewModel.LapViewModels);

        // Sync back durations/sector times...
        foreach (var iLapViewModel in lapViewModels)
        {
            var iLapModel = iSessionModel.LapModels.FirstOrDefault(x => x.Key == iLapViewModel.Key);

            if (iLapModel == null) continue;
            
            iLapViewModel.Duration = iLapModel.Duration;
            iLapViewModel.SectorTimes = new(iLapModel.SectorTimesSectorToSector);
        } // foreach iLapViewModel in lapViewModels
    }

    public void SetReferenceLap(ILapViewModel? referenceLapViewModel= null)
    {
        if (referenceLapViewModel != null)
            sessionsViewModel.ReferenceLapViewModel = referenceLapViewModel;
        else if (sessionsViewModel.ReferenceLapAlwaysFastest)
        {
            var normalLaps = GetSelectedLapViewModels(sessionsViewModel.SessionViewModels
                .SelectMany(x => x.LapViewModels));

            if (!SetReferenceLap2(normalLaps))
            {
                // If that fails, try the ideal laps...
                var sessionIdealLaps = GetSelectedLapViewModels(sessionsViewModel.SessionViewModels
                    .Select(x => x.IdealLapViewModel)
                    .Append(sessionsViewModel.IdealLapViewModel)
                    .Where(x => x != null).Cast<ILapViewModel>());

                SetReferenceLap2(sessionIdealLaps);
            }
        }

        // Combine the normal, aligned, ideal lap viewModels...
        // Find the ILapViewModel with the matching InternalKey, and set the referenceLap property
        List<ILapViewModel> lapViewModels = sessionsViewModel.SessionViewModels
            .SelectMany(x => x.LapViewModels).ToList();

        IEnumerable<ILapViewModel> idealLaps = sessionsViewModel.SessionViewModels
            .Where(x => x.IdealLapViewModel != null)
            .Select(x => x.IdealLapViewModel!);

        lapViewModels.AddRange(idealLaps.OfType<ILapViewModel>());

        if (sessionsViewModel.IdealLapViewModel != null)
            lapViewModels.Add(sessionsViewModel.IdealLapViewModel);

        foreach (var iLapViewModel in lapViewModels)
            iLapViewModel.IsReferenceLap = iLapViewModel.Equals(sessionsViewModel.ReferenceLapViewModel);

        if (sessionsViewModel.ReferenceLapViewModel != null)
        {
            // Set the reference lap key in the GraphViewModel...
            IServiceHelper.GetService<IGraphViewModel>().ControllingPlayerKey = sessionsViewModel.ReferenceLapViewModel.Key;

            // Let everyone else know that there is a new ReferenceLapKey (i.e. to update the graph)
            IServiceHelper.Send(LapKeyChangedMessage.Create(sessionsViewModel.ReferenceLapViewModel.Key));
        }
    }

    public List<ILapViewModel> AssignColoursToSelectedLaps()
    {
        List<ILapViewModel> normalLaps = sessionsViewModel.SessionViewModels
            .SelectMany(x => x.LapViewModels)
            .ToList();

        var idealLaps = GetAllSelectedIdealLapModelsAndIdealLapViewModels().Item2;

        var selectedLaps = normalLaps
            .Where(x => x.IsSelected)
            .OrderBy(x => x.LapNumber)
            .ThenBy(x => x.Duration)
            .ToList();

        var unselectedLaps = normalLaps.Except(selectedLaps).ToList();

        var selectedIdealLaps = idealLaps.Where(x => x.IsSelected).ToList();
        var unselectedIdealLaps = idealLaps.Except(selectedIdealLaps).ToList();

        InvokeOnUiThreadAsync(() =>
        {
            // Clear any previously assigned colours
            unselectedLaps.ForEach(x => x.DisplayColour = Colors.Transparent);
        });

        for (int i = 0; i < selectedLaps.Count; i++)
        {
            var colour = i % IConstants.Colours.Length;
            var i1 = i;

            InvokeOnUiThreadAsync(() =>
            {
                selectedLaps[i1].DisplayColour = (Color)ColorConverter.ConvertFromString(IConstants.Colours[colour]);
            });
        } // for (int i = 0; i < laps.Count; i++)

        // Fix for situation where selectedIdealLaps contains an ideal lap selected for single session view
        for (int i = 0; i < selectedIdealLaps.Count; i++)
        {
            var i1 = i;
            var colour = i1 == 0
                ? Color.FromRgb(191, 2, 192) // Dark Pink - corresponds to Graph Deltas (Always)
                : Color.FromRgb(116, 27, 124); //purple

            InvokeOnUiThreadAsync(() =>
            {

                selectedIdealLaps[i1].DisplayColour = colour;
            });
        }
        
        return selectedLaps.Union(selectedIdealLaps).ToList();
    }
}
