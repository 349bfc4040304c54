using System.IO;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Implementations.ViewModels;
using CircuitToolsV3.Interfaces;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using CircuitToolsV3.Properties;
using Melmevo.DataModelling;
using Melmevo.DataSource;
using static Melmevo.FileRoutines.MelmevoDataFile;
using Melmevo.LapTiming;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Media;

namespace CircuitToolsV3.Implementations.Services;
public partial class SessionService : ServiceBase, ISessionService
{
    #region Colours
    /// <summary>
    /// Populates the chart's sector colors based on the session's sector count and the selected colour palette.
    /// </summary>
    public void AssignColoursToSectors(int? selectedSector = null)
    {
        // Ensure there are sectors before proceeding
        int sectorCount;

        if (generalSettingsModel.SessionMode != SessionMode.Laps)
        {
            // Once other sessions are imported that have more sectors, we should colour accordingly
            sectorCount = sessionsModel.SessionModels.Max(x => x.LapModels.FirstOrDefault()?.SectorTimesSectorToSector?.Count ?? 0) + 2;
        }
        else
        {
            // In single mode, use reference lap count, if not then selected session count.
            int? count = GetReferenceLapModelAndViewModel().Item1?.SectorTimesSectorToSector.Count ?? GetSelectedSession()?.LapModels.FirstOrDefault()?.SectorTimesSectorToSector.Count;

            sectorCount = count ?? 0;
        }

        if (sectorCount == 0)
        {
            return;
        }

        string[] colours;
        string selectedSectorColour = "#265787";
        string nonSelectedSectorColour = "#FFFFFF";

        // Select the colour palette based on user setting
        switch (generalSettingsModel.SectorColourPalette)
        {
            case SectorColourPalette.AlternatingLight:
                colours = ["#C2D6E5", "#8096B3"];
                selectedSectorColour = "#B1C9E8";
                break;
            case SectorColourPalette.AlternatingDark:
                colours = ["#333333", "#7D7D7D"];
                nonSelectedSectorColour = "#000000";
                break;
            case SectorColourPalette.Vibrant:
                colours = [.. IConstants.Colours.Reverse()];
                break;
            case SectorColourPalette.HighContrast:
                colours = ["#000000", "#FFFFFF"];
                break;
            default: // Standard
                colours = IConstants.Colours;
                break;
        }

        var finalColours = new Color[sectorCount];

        for (int i = 0; i < sectorCount; i++)
        {
            if (selectedSector != null)
            {
                finalColours[i] = (Color)ColorConverter.ConvertFromString((selectedSector - 1 == i) ? selectedSectorColour : nonSelectedSectorColour);
            }
            else
            {
                finalColours[i] = (Color)ColorConverter.ConvertFromString(colours[i % colours.Length]);
            }
        }

        IGraphViewModel graphViewModel = IServiceHelper.GetService<IGraphViewModel>();
        var coloursCollection = new ObservableCollection<Color>();
        foreach (Color color in finalColours)
        {
            coloursCollection.Add(color);
        }

        graphViewModel.SectorColours = coloursCollection;
    }

    #endregion

    public bool SessionCompatibleWithExisting(string sessionDisplayName, List<ICircuitModel> sessionCircuitModels, [NotNullWhen(false)] out IFailureMessage? iFailureMessage)
    {
        iFailureMessage = IServiceHelper.GetService<IFailureMessage>();

        if (sessionsModel.SessionModels.Count == 0)
        {
            return true;
        }

        // If there are no existing circuits found we use "Not Recognized" as existing circuit name
        List<string> existingCircuitDisplayNames = [.. sessionsModel.CircuitModels.Select(x => x.Name).Distinct()];
        if (existingCircuitDisplayNames.Count == 0)
        {
            existingCircuitDisplayNames.Add(Resources.NotRecognized);
        }

        List<string> newCircuitDisplayNames = [.. sessionCircuitModels.Select(x => x.Name)];

        bool isCircuitCompatible = existingCircuitDisplayNames.Intersect(newCircuitDisplayNames).Any();

        if (!isCircuitCompatible)
        {
            iFailureMessage.Populate(sessionDisplayName, string.Join(Environment.NewLine, existingCircuitDisplayNames), string.Join(Environment.NewLine, newCircuitDisplayNames), FailureType.NotCompatibleWithExisting);
        }

        return isCircuitCompatible;
    }

    #region Session Creation
    /// <summary>
    /// This method returns a singular object that contains all the setup 
    /// </summary>
    public (ISessionModel iSessionModel, List<ICircuitModel> circuitModels) CreateSessionModel(ParsedData iParsedData)
    {
        string key = iParsedData.Details.TheFile.FullName;

        // If for some reason we are trying to import a file that has already been imported return out
        var session = sessionsModel.SessionModels.FirstOrDefault(s => s.Key == key);
        if (session != null)
        {
            return (session, sessionsModel.CircuitModels);
        }

        // Start setting up the new session while setting up some initial collections that we will populate next
        ISessionModel iSessionModel = IServiceHelper.GetService<ISessionModel>();
        iSessionModel.Key = key;
        iSessionModel.DisplayName = Path.GetFileNameWithoutExtension(iParsedData.Details.TheFile.Name);
        // Driver, vehicle, weather and notes come from the file's [session data] section.
        var information = new CircuitTools.SessionInformationViewModel();
        IServiceHelper.GetService<ICustomVboOpenDialogueService>().ReadSessionInformation(information, iParsedData.Details.ExtraSections?.FirstOrDefault(s => string.Equals(s.Title, "session data", StringComparison.OrdinalIgnoreCase)));
        (iSessionModel.Driver, iSessionModel.Vehicle, iSessionModel.Notes) = (information.DriverName, information.VehicleName, information.Notes);
        iSessionModel.Weather = information.Weather == WeatherTypes.Undefined ? null : information.Weather.ToString();
        iSessionModel.SampleRate = Convert.ToInt32(iParsedData.Details.LogRateHz);
        iSessionModel.SampleInterval = Math.Round(1 / iParsedData.Details.LogRateHz, 2, MidpointRounding.AwayFromZero);
        iSessionModel.AviStartTimes = GetAviSyncOffsets(ref iParsedData);

        // Notes are read before the circuit is determined (their labels belong to particular gates),
        // then duplicate labels take the overrides of the other sessions.
        iSessionModel.CircuitNotes = IServiceHelper.GetService<IFileService>().LoadCircuitNotes(key);
        PropagateCircuitNoteLabelOverrides(iSessionModel);

        var (circuitsFound, fileStartFinish, fileFinish) = DetermineCircuitToSelect(iParsedData);

        iSessionModel.FileStartFinish = fileStartFinish;
        iSessionModel.FileFinish = fileFinish;

        bool containsExistingSessions = sessionsModel.SessionModels.Count > 0;

        // When other sessions exist, the previous selection is applied directly
        // Otherwise, an appropriate selection is determined and applied
        var circuitToSelect = containsExistingSessions
            ? mainViewModel.CurrentCircuit
            : circuitsFound.FirstOrDefault(x => x.IsSelected);

        // Set the previous circuit selection
        if (circuitToSelect != null)
        {
            circuitsFound.ForEach(x => x.IsSelected = circuitToSelect.Equals(x));
        }

        if (!containsExistingSessions)
        {
            sessionsModel.StartFinish = iSessionModel.FileStartFinish;
            sessionsModel.Finish = iSessionModel.FileFinish;
        }
        return (iSessionModel, circuitsFound);

    }

    /// <summary>
    /// Takes a sessions current models and recreates the lap model collection
    /// </summary>
    public async Task RegenerateSessionModels(ISessionModel iSessionModel, ParsedData parsedData, SplitPoint newStartFinish, SplitPoint newFinish)
    {
        iSessionModel.FileStartFinish = newStartFinish;
         
        iSessionModel.FileFinish = newFinish;
        List<SplitPoint> splits = [];

        if (parsedData is not null)
        {
            await Task.Run(() =>
            {
                // This will definitely break if attempting to import something other than an AVD, but this should never happen
                var session = ImportAVBOrAVD(parsedData, iSessionModel.DisplayName, 0);

                iSessionModel.LapModels = [.. session.LapModels];
                iSessionModel.IdealLapModel = session.IdealLapModel;
            }).ConfigureAwait(false);

            splits = Global.Instance.Splits.ToList();
        }

        await SessionGenerationFollowOnTasks(splits);
    }

    /// <summary>
    /// This method will close the busy indicator and setup some values that cannot be done pre session generation
    /// </summary>
    public async Task SessionGenerationFollowOnTasks(List<SplitPoint> splitPoints)
    {
        // Awaited, not waited on: from the UI thread (start/finish and sector changes) the channel
        // list and the alignment need that thread themselves.
        await Task.WhenAll(
            Task.Run(GenerateChannelChartNames),
            Task.Run(AlignLaps)
        );

        await GenerateTelemetryDataOnLaps(splitPoints);
    }

    /// <summary>
    /// Equivalent of initial session generation follow on tasks
    /// </summary>
    public async Task AlignLaps()
    {
        await Task.Run(SetGlobalAlignment);

        List<Task> tasks = [];

        (ILapModel? referenceLapModel, ILapViewModel? referenceLapViewModel) = GetReferenceLapModelAndViewModel();

        if (referenceLapModel is not null)
        {
            await AlignLapsToReferenceLapAsync(referenceLapModel);
        }

        foreach (ISessionViewModel sessionViewModel in sessionsViewModel.SessionViewModels)
        {
            foreach (ILapViewModel lapViewModel in sessionViewModel.LapViewModels)
            {
                // Skip the reference lap
                if (lapViewModel.Equals(referenceLapViewModel))
                {
                    continue;
                }

                tasks.Add(Task.Run(lapViewModel.RefreshSectors));
            }
        }
        Task.WaitAll([.. tasks]);
    }
    #endregion

    #region Session Generation Helper Methods
    /// <summary>
    /// Uses the ParsedData to run the Session.Identify method, which will return a gate width and
    /// potentially a start/finish
    /// </summary>
    public (List<ICircuitModel>, SplitPoint?, SplitPoint?) DetermineCircuitToSelect(ParsedData parsedData)
    {
        // First off, identify what the start/finish is (this is agnostic of what circuit is found) and then get all circuits found
        List<ICircuitModel> circuitsFound = Identify(parsedData);
        (SplitPoint? fileStartFinish, SplitPoint? fileFinish) = ReadSplitPoints(parsedData);

        var previousCircuits = circuitsFound
            .Where(x => x.OriginalSplits?.Any(s => s.Type == SplitType.StartFinish) == true)
            .ToList();

        ICircuitModel? circuitToSelect = null;

        // Get the "best" circuit, whatever that may be, to select after loading in the data
        if (fileStartFinish is not null && previousCircuits.Count > 0)
        {
            circuitToSelect = previousCircuits.FirstOrDefault(previousCircuit => previousCircuit.IsSelected);
        }

        circuitToSelect ??= previousCircuits.FirstOrDefault();

        foreach (var circuitModel in circuitsFound)
        {
            circuitModel.IsSelected = circuitModel == circuitToSelect;
        }

        return (circuitsFound, fileStartFinish, fileFinish);
    }

    public void MarkSectors(List<SplitPoint> splits, List<ILapModel> iLapModels)
    {
        // At this point, if the user has selected a start finish line that doesn't make sense
        // Then the sectors will not be populated at all
        foreach (var lapModel in iLapModels)
        {
            int lastSectorIndex = 0;
            // this forces this to be splits.Count + 1 long.
            int[] sectors = new int[splits.Count + 1];
            for (int p = 0; p < splits.Count; p++)
            {
                List<(ISampleModel, double)> distancesFromSplit = [.. lapModel.SampleModels.Take((lastSectorIndex + 1)..).Select(x => (x, splits[p].DistanceBetween(x))).ToList()];
                double lowest = double.MaxValue;
                for (int i = 0; i < distancesFromSplit.Count; i++)
                {
                    if (distancesFromSplit[i].Item2 < lowest)
                    {
                        lowest = distancesFromSplit[i].Item2;
                        sectors[p] = i + lastSectorIndex + 1;
                    }
                }
                lastSectorIndex = sectors[p];
            }
            sectors[splits.Count] = lapModel.SampleModels.Count - 1;
            lapModel.SectorIndices = sectors;
        }
    }


    public List<ICircuitModel> Identify(ParsedData parsedData)
    {
        ICircuitService circuitsService = IServiceHelper.GetService<ICircuitService>();

        // Fastest/longest sample should yield the most consistent Identification since sample time is highest
        int fastestSampleIndex = circuitsService.FindIndexOfFastestSample(parsedData);
        if (fastestSampleIndex < 0)
        {
            return [];
        }

        List<ICircuitModel> nearbyCircuits = circuitsService.GetCircuitsNear(parsedData.Data.LatitudeMinutes[fastestSampleIndex], parsedData.Data.LongitudeMinutes[fastestSampleIndex], false);

        // If none of the nearby circuits match the circuits of the existing sessions, return them as they are
        if (sessionsModel.SessionModels.Count > 0 && !nearbyCircuits.IntersectBy(sessionsModel.CircuitModels.Select(c => c.Name), c => c.Name).Any())
        {
            return nearbyCircuits;
        }

        List<SplitPoint> currentSplits = [.. Global.Instance.Splits];

        // if we've found no circuits for this new session and there is no other existing circuit, then we allow for all distances
        if (nearbyCircuits.Count == 0 && sessionsModel.CircuitModels.Count == 0)
        {
            if (sessionsModel.StartFinish is null)
            {
                return [];
            }
            return [IServiceHelper.GetService<ICircuitModel>()];
        }

        double currentGateWidth = generalSettingsModel.GateWidthMetres;

        List<ICircuitModel> listOfMatchingCircuits = [];

        // Get the lap data for each of the identified circuits and work out if they contain laps and if they are selected
        foreach (var circuit in nearbyCircuits)
        {
            var originalSplits = circuit.OriginalSplits.Select(s => SplitPoint.GetEcefSplitPoint(s.LatitudeMinutes, s.LongitudeMinutes, s.LatitudeMinutesMinus10, s.LongitudeMinutesMinus10, currentGateWidth, s.Type, s.Name)).ToList();
            Global.Instance.Splits = [.. originalSplits];
            Global.Instance.GateWidthMetres = (DistanceMetres)generalSettingsModel.GateWidthMetres;
            LapTiming.CalculateVirtualGateInformation();
            var ld = circuitsService.GetLapData(parsedData);
            listOfMatchingCircuits.Add(circuit);
            circuit.IsSelected = ld.LapCount > 0 && ld.Distance.Any(x => ((Distance)x).Kilometres >= 0.5);
        }

        // Restore the original splits and gate information
        Global.Instance.Splits = [.. currentSplits];
        Global.Instance.GateWidthMetres = (DistanceMetres)generalSettingsModel.GateWidthMetres;
        LapTiming.CalculateVirtualGateInformation();

        return listOfMatchingCircuits;
    }
    #endregion

    #region SessionService
    /// <summary>
    /// Convenience method to fetch the collection of SessionModels and give us a flat list of all the session models
    /// </summary>
    public List<ISessionModel> GetAllSessionModels()
    {
        return sessionsModel.SessionModels;
    }

    /// <summary>
    /// Get the AviOffsets of the session associated with the lap.
    /// </summary>
    /// <param name="key">Key of the lap for which the session's AVI offsets will be returned.</param>
    /// <returns>The AVI offsets.</returns>
    public List<double> GetAviTimesFromSessionContainingLap(string key)
    {
        // If the multi-session lap is clicked, then don't bother looking for it, as it doesn't exist.
        if (key.EndsWithToken("|Multi", StringComparison.InvariantCultureIgnoreCase))
        {
            return sessionsModel.AviStartTimes;
        }

        bool isIdeal = key.EndsWithToken("|Ideal", StringComparison.InvariantCultureIgnoreCase);

        return
            generalSettingsModel.SessionMode != SessionMode.Laps
                ? sessionsModel.SessionModels.FirstOrDefault(x => isIdeal && x.IdealLapModel?.Key == key || x.LapModels.Exists(y => y.Key == key))?.AviStartTimes ?? []
                : sessionsModel.SessionModels.FirstOrDefault(sm => (isIdeal && sm.IdealLapModel?.Key == key || sm.LapModels.Exists(lap => lap.Key == key)))?.AviStartTimes ?? [];
    }

    /// <summary>
    /// Gets the selected session.
    /// </summary>
    /// <returns>Returns the single ISessionModel or null.</returns>
    public ISessionModel? GetSelectedSession()
    {
        ISessionViewModel? iSessionViewModel = sessionsViewModel.SessionViewModels.FirstOrDefault(sm => sm.IsSelected && (sm.LapViewModels.FirstOrDefault(i => i.IsSelected) != null || sm.IdealLapViewModel?.IsSelected == true));

        if (iSessionViewModel != null)
        {
            ISessionModel? iSessionModel = GetAllSessionModels().FirstOrDefault(sm => sm.Key == iSessionViewModel.Key);
            if (iSessionModel != null)
            {
                return iSessionModel;
            }
        }
        return null;
    }

    /// <summary>
    /// Gets the session model and view model matching the given key.
    /// </summary>
    /// <param name="sessionKey">Key of the session.</param>
    /// <returns>Session Model matching the given key.</returns>
    public (ISessionModel?, ISessionViewModel?) GetSessionModelAndSessionViewModelMatchingKey(string sessionKey)
    {
        ISessionModel? sessionModel = sessionsModel.SessionModels.FirstOrDefault(s => s.Key == sessionKey);
        ISessionViewModel? sessionViewModel = sessionsViewModel.SessionViewModels.FirstOrDefault(s => s.Key == sessionKey);
        return (sessionModel, sessionViewModel);
    }

    /// <summary>
    /// Get the session with the given lap key.
    /// </summary>
    /// <returns>ISessionModel.</returns>
    public ISessionModel? GetSessionModelForLapKey(string lapKey)
    {
        // If the supplied key is the multi session path:
        if (lapKey.EndsWithToken("|Multi", StringComparison.InvariantCultureIgnoreCase))
        {
            return sessionsModel.SessionModels.FirstOrDefault(s => s.Key.EndsWithToken(IdealLapDisplayName, StringComparison.InvariantCultureIgnoreCase));
        }

        // Otherwise:
        return sessionsModel.SessionModels.FirstOrDefault(s => s.LapModels.Exists(l => l.Key == lapKey)) ?? sessionsModel.SessionModels.FirstOrDefault(s => s.IdealLapModel?.Key == lapKey) ?? sessionsModel.SessionModels.FirstOrDefault();
    }

    /// <summary>
    /// Determines the number of selected laps.
    /// </summary>
    /// <returns>Count of selected laps.</returns>
    public int GetSelectedLapCount()
    {
        int lapCount = sessionsViewModel.SessionViewModels.SelectMany(x => x.LapViewModels).Count(y => y.IsSelected);   // Selected laps in sessions in View Model. 
        int sessionCount = sessionsViewModel.SessionViewModels.Count(x => x.IdealLapViewModel?.IsSelected == true); // Selected ideal laps in sessions in View Model. 
        int multiLapCount = sessionsViewModel.IdealLapViewModel?.IsSelected == true ? 1 : 0; // Multi lap selected.
        return lapCount + sessionCount + multiLapCount;
    }
    #endregion
}
