/*
 * Moves data between the session models, the general settings model and the settings view models.
 * SessionToSettings records a session's start/finish gate, sector gates, display name and circuit
 * name in a per-session entry keyed by the session's path. SettingsToSession reads that entry back
 * when a session is loaded and restores the sectors and the name, and, for the first active
 * session only, the circuit layout. Gates are passed as pipe-separated text that
 * ConvertSplitsToStrings writes and ConvertStringToSplitList reads. GetSettingsViewModel fills a
 * settings view model from the general settings, and SetSettingsModel copies the edited values
 * back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using Melmevo.DataSource;
using Melmevo.Utilities;

namespace CircuitToolsV3.Implementations.Services;

public class SettingsService : ServiceBase, ISettingsService
{
    /// <summary>
    /// The service keeps no state of its own; every method reads and writes these injected models
    /// and view models as they stand at the time of the call.
    /// </summary>
    private readonly ISessionsModel _sessionsModel;
    private readonly IGeneralSettingsModel _generalSettingsModel;
    private readonly ISessionsViewModel _sessionsViewModel;
    private readonly IGraphViewModel _graphViewModel;
    private readonly IMainViewModel _mainViewModel;

    public SettingsService(ISessionsModel iSessionsModel, IGeneralSettingsModel iGeneralSettingsModel, ISessionsViewModel iSessionsViewModel, IGraphViewModel iGraphViewModel, IMainViewModel iMainViewModel)
    {
        _sessionsModel = iSessionsModel;
        _generalSettingsModel = iGeneralSettingsModel;
        _sessionsViewModel = iSessionsViewModel;
        _graphViewModel = iGraphViewModel;
        _mainViewModel = iMainViewModel;
    }
    
    /// <summary>
    /// Returns without saving when no circuits are known. A null session means the one selected in
    /// the sessions grid; if none is selected, or no session model has that key (compared ignoring
    /// case), nothing is saved.
    /// </summary>
    public void SessionToSettings(ISessionModel? iSessionModel)
    {
        if (!_sessionsModel.CircuitModels.Any()) { return; }
        
        var iSessionSettingsModel = IServiceHelper.GetService<ISessionSettingsModel>();

        if (iSessionModel is null)
        {
            var key = _sessionsViewModel.SessionViewModels.FirstOrDefault(s => s.IsSelected)?.Key ?? string.Empty;

            if (string.IsNullOrEmpty(key)) { return; }

            iSessionModel = _sessionsModel.SessionModels.FirstOrDefault(s => string.Equals(s.Key, key, StringComparison.InvariantCultureIgnoreCase));

            if (iSessionModel is null) { return; }
        }

        // Only the first split is stored as the start/finish gate, and an empty string is saved
        // when there are no splits. Sectors are stored in full, one string per gate.
        iSessionSettingsModel!.StartFinish = ConvertSplitsToStrings(_sessionsModel.Splits.AsEnumerable() ?? Array.Empty<SplitPoint>()).FirstOrDefault() ?? String.Empty;
        iSessionSettingsModel.SectorMarkers = ConvertSplitsToStrings(_sessionsModel.Sectors);
        iSessionSettingsModel.FriendlyName = iSessionModel.DisplayName;
        iSessionSettingsModel.CircuitName = _sessionsModel.CurrentCircuit?.Name ?? string.Empty;
        // The session key becomes Path, which is the lookup key both for the upsert below and for
        // SettingsToSession.
        iSessionSettingsModel.Path = iSessionModel.Key;

        // Upserts by Path, ignoring case: a new path is inserted at the front and an existing one
        // is replaced in place. Example: with entries [A, B], saving C gives [C, A, B], while
        // saving b gives [A, b].
        var index = _generalSettingsModel.SessionSettings.FindIndex(s => string.Equals(s.Path, iSessionSettingsModel.Path, StringComparison.InvariantCultureIgnoreCase));

        if (index == -1) { _generalSettingsModel.SessionSettings.Insert(0, iSessionSettingsModel); }
        else { _generalSettingsModel.SessionSettings[index] = iSessionSettingsModel; }
    }

    /// <summary>
    /// Expects a non-null session, whose Key is matched against saved Path values ignoring case;
    /// with no saved entry it returns and leaves the session unchanged. gridHasEntries is true when
    /// no session models exist yet, and only in that case does the saved circuit name choose the
    /// selected circuit model.
    /// </summary>
    public void SettingsToSession(ISessionModel? iSessionModel)
    {
        var gridHasEntries = !_sessionsModel.SessionModels.Any();

        var iSessionSettingsModel = _generalSettingsModel.SessionSettings
                        .FirstOrDefault(s => string.Equals(iSessionModel!.Key, s.Path, StringComparison.InvariantCultureIgnoreCase));

        if (gridHasEntries && iSessionSettingsModel is null) { return; }

        if (iSessionSettingsModel is null) { return; }

        // This circuit name match is exact and case-sensitive. When nothing matches the result is
        // -1 and the circuit selection stays as it is.
        var circuitIndex = _sessionsModel.CircuitModels.FindIndex(m => string.Equals(m.Name, iSessionSettingsModel.CircuitName));

        if (gridHasEntries && circuitIndex > -1)
        {
            // The loop sets one flag and clears all the others, so exactly one circuit ends up
            // selected. Example: with three circuits and circuitIndex 1, the flags become false,
            // true, false.
            for (int i = 0; i < _sessionsModel.CircuitModels.Count; i++)
            {
                _sessionsModel.CircuitModels[i].IsSelected = i == circuitIndex;
            }
        }

        // An empty saved name keeps the session's current display name.
        if (!string.IsNullOrEmpty(iSessionSettingsModel.FriendlyName))
        {
            iSessionModel!.DisplayName = iSessionSettingsModel.FriendlyName;
        }

        // Sectors are always replaced, so a saved entry with no sector markers clears the current
        // sectors.
        _sessionsModel.Sectors = ConvertStringToSplitList(iSessionSettingsModel.SectorMarkers);

        // Once any session settings are active, later sessions restore only the values above. The
        // layout choice and the entry in the active list come from the first session loaded.
        if (_generalSettingsModel.ActiveSessionSettings.Any()) { return; }

        var availableCircuits = _mainViewModel.AvailableCircuitLayouts;
        // The layout is chosen by circuit name, ignoring case. If none matches, the current
        // circuit is left unchanged, but the entry is still added to the active list below.
        var currentCircuit = availableCircuits?.FirstOrDefault(c => string.Equals(c.Name, iSessionSettingsModel.CircuitName, StringComparison.InvariantCultureIgnoreCase));

        if (currentCircuit is not null)
        {
            if (availableCircuits is not null)
            {
                foreach (var circuit in availableCircuits)
                {
                    circuit.IsSelected = circuit.Equals(currentCircuit);
                }
            }

            _mainViewModel.CurrentCircuit = currentCircuit;
        }

        _generalSettingsModel.ActiveSessionSettings.Add(iSessionSettingsModel);
    }

    /// <summary>
    /// Reverses GetSettingsViewModel by copying the view model's values into the general settings;
    /// a null view model leaves the settings untouched. GraphMode is written both to the general
    /// settings and to the graph view model.
    /// </summary>
    public void SetSettingsModel(ISettingsViewModel iSettingsViewModel)
    {
        if (iSettingsViewModel is null) { return; }

        _generalSettingsModel.AccelerationSmoothing = (uint)iSettingsViewModel.AccelerationSmoothing;
        _generalSettingsModel.AccelerationUnits = iSettingsViewModel.AccelerationUnit;
        _generalSettingsModel.AlwaysShowTrackOutline = iSettingsViewModel.AlwaysShowTrackOutline;
        _generalSettingsModel.AutogenerateIdealLap = iSettingsViewModel.AutogenerateIdealLapVideo;
        _generalSettingsModel.DecimalPlaces = iSettingsViewModel.DecimalPlaces;
        _generalSettingsModel.DistanceUnits = iSettingsViewModel.DistanceUnit;
        _generalSettingsModel.FontSize = iSettingsViewModel.ApplicationFontSize;
        _generalSettingsModel.GateWidthMetres = iSettingsViewModel.GateWidth;
        _generalSettingsModel.GraphLineStyle = iSettingsViewModel.GraphLineStyle;
        _generalSettingsModel.GraphMode = iSettingsViewModel.GraphMode;
        _generalSettingsModel.Culture = iSettingsViewModel.Culture;
        _generalSettingsModel.MapCursorType = iSettingsViewModel.MapCursorType;
        _generalSettingsModel.MapProvider = iSettingsViewModel.MapProvider;
        _generalSettingsModel.NumberOfSectors = iSettingsViewModel.SectorsPerLap;
        _generalSettingsModel.SectorColourPalette = iSettingsViewModel.SectorColourPalette;
        _generalSettingsModel.SectorHighlighting = iSettingsViewModel.SectorHighlighting;
        _generalSettingsModel.SectorTimeFormat = iSettingsViewModel.SectorTimeFormat;
        // Don't fire the method. The user has to use a button to change modes.
        iSettingsViewModel.IsLapsMode = _generalSettingsModel.SessionMode == SessionMode.Laps;
        _generalSettingsModel.ShowLapNameOnMarquee = iSettingsViewModel.ShowLapNameOnMarquee;
        _generalSettingsModel.MediaPlayerType = iSettingsViewModel.MediaPlayerType;
        _generalSettingsModel.UseVideoFrameRecovery = iSettingsViewModel.UseVideoFrameRecovery;
        _generalSettingsModel.ShowVmaxColumn = iSettingsViewModel.ShowVmaxColumn;
        _generalSettingsModel.SpeedUnits = iSettingsViewModel.SpeedUnit;
        _graphViewModel.GraphMode = iSettingsViewModel.GraphMode;
        _generalSettingsModel.ShowShortLaps = iSettingsViewModel.ShowShortLaps;
        _generalSettingsModel.ShowIncompleteLaps = iSettingsViewModel.ShowUnfinishedLaps;
        _generalSettingsModel.AnthropicApiKey = iSettingsViewModel.AnthropicApiKey;
        _generalSettingsModel.Theme = iSettingsViewModel.Theme;
    }

    /// <summary>
    /// Obtains a settings view model from IServiceHelper and fills every field from the general
    /// settings. This method and SetSettingsModel both derive IsLapsMode from SessionMode, and
    /// neither of them writes SessionMode.
    /// </summary>
    public ISettingsViewModel GetSettingsViewModel()
    {
        var iSettingsViewModel = IServiceHelper.GetService<ISettingsViewModel>();

        // AccelerationSmoothing is stored as uint and shown as int; SetSettingsModel applies the
        // opposite cast.
        iSettingsViewModel!.AccelerationSmoothing = (int)_generalSettingsModel.AccelerationSmoothing;
        iSettingsViewModel.AccelerationUnit = _generalSettingsModel.AccelerationUnits;
        iSettingsViewModel.AlwaysShowTrackOutline = _generalSettingsModel.AlwaysShowTrackOutline;
        iSettingsViewModel.AutogenerateIdealLapVideo = _generalSettingsModel.AutogenerateIdealLap;
        iSettingsViewModel.DecimalPlaces = _generalSettingsModel.DecimalPlaces;
        iSettingsViewModel.DistanceUnit = _generalSettingsModel.DistanceUnits;
        iSettingsViewModel.ApplicationFontSize = _generalSettingsModel.FontSize;
        iSettingsViewModel.GateWidth = _generalSettingsModel.GateWidthMetres;
        iSettingsViewModel.GraphLineStyle = _generalSettingsModel.GraphLineStyle;
        iSettingsViewModel.GraphMode = _generalSettingsModel.GraphMode;
        iSettingsViewModel.IsLapsMode = _generalSettingsModel.SessionMode == SessionMode.Laps;
        iSettingsViewModel.Culture = _generalSettingsModel.Culture;
        iSettingsViewModel.MapCursorType = _generalSettingsModel.MapCursorType;
        iSettingsViewModel.MapProvider = _generalSettingsModel.MapProvider;
        iSettingsViewModel.SectorColourPalette = _generalSettingsModel.SectorColourPalette;
        iSettingsViewModel.SectorHighlighting = _generalSettingsModel.SectorHighlighting;
        iSettingsViewModel.SectorTimeFormat = _generalSettingsModel.SectorTimeFormat;
        iSettingsViewModel.SectorsPerLap = _generalSettingsModel.NumberOfSectors;
        iSettingsViewModel.ShowLapNameOnMarquee = _generalSettingsModel.ShowLapNameOnMarquee;
        iSettingsViewModel.MediaPlayerType = _generalSettingsModel.MediaPlayerType;
        iSettingsViewModel.UseVideoFrameRecovery = _generalSettingsModel.UseVideoFrameRecovery;
        iSettingsViewModel.ShowVmaxColumn = _generalSettingsModel.ShowVmaxColumn;
        iSettingsViewModel.SpeedUnit = _generalSettingsModel.SpeedUnits;
        iSettingsViewModel.ShowShortLaps = _generalSettingsModel.ShowShortLaps;
        iSettingsViewModel.ShowUnfinishedLaps = _generalSettingsModel.ShowIncompleteLaps;
        iSettingsViewModel.AnthropicApiKey = _generalSettingsModel.AnthropicApiKey;
        iSettingsViewModel.Theme = _generalSettingsModel.Theme;

        iSettingsViewModel.IsRebuildRecommended = false; // Always start as false when opening settings

        return iSettingsViewModel;
    }
    
    /// <summary>
    /// Converts the splits to a string
    /// </summary>
    /// <param name="splitPoints"><see cref="IEnumerable{T}"/></param>
    /// <returns>A list of strings</returns>
    /// <remarks>This returns the data in a form that can be parsed back by ConvertStringToSplitList</remarks>
    private static List<string> ConvertSplitsToStrings(IEnumerable<SplitPoint> splitPoints)
        => splitPoints.Select(s => $"{s.Type}|\"{s.Name}\"|{s.LatitudeMinutes.ToDouble(CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)}|" +
                                   $"{s.LatitudeMinutesMinus10.ToDouble(CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)}|{s.LongitudeMinutes.ToDouble(CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)}|" +
                                   $"{s.LongitudeMinutesMinus10.ToDouble(CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)}").ToList();
    
    /// <summary>
    /// Reads strings in the layout that ConvertSplitsToStrings writes: a type, a quoted name and
    /// four coordinate values, separated by '|'. Example: for the parts type, "Turn 1", 3012.5,
    /// 3012.4, 60.25, 60.2, the name becomes Turn 1 and the numbers are, in order, latitude,
    /// latitude Minus10, longitude and longitude Minus10.
    /// </summary>
    private List<SplitPoint> ConvertStringToSplitList(IEnumerable<string> splitsAsStrings)
    {
        var splitPoints = new List<SplitPoint>();
        // Gate width is not saved with the gates. Every rebuilt gate takes the width in force when
        // it is loaded, so changing GateWidthMetres changes the restored gates.
        double gateWidth = _generalSettingsModel.GateWidthMetres;

        foreach (var splitString in splitsAsStrings)
        {
            var splitParts = splitString.Split('|');
            // Enum.Parse throws on an unknown type name, and a missing field or a number that
            // cannot be parsed also throws, so one malformed entry stops the whole list.
            var splitType = (SplitType)Enum.Parse(typeof(SplitType), splitParts[0]);
            var splitName = splitParts[1].Trim('\"');
            var latitudeMinutes = double.Parse(splitParts[2], CultureInfo.InvariantCulture);
            var latitudeMinutesMinus10 = double.Parse(splitParts[3], CultureInfo.InvariantCulture);
            var longitudeMinutes = double.Parse(splitParts[4], CultureInfo.InvariantCulture);
            var longitudeMinutesMinus10 = double.Parse(splitParts[5], CultureInfo.InvariantCulture);

            // Both main coordinates are passed first and then both Minus10 values, which is a
            // different order from the one in the string.
            splitPoints.Add(SplitPoint.GetEcefSplitPoint((LatitudeMinutes)latitudeMinutes, (LongitudeMinutes)longitudeMinutes,
                (LatitudeMinutes)latitudeMinutesMinus10, (LongitudeMinutes)longitudeMinutesMinus10, gateWidth, splitType,
                splitName));
        }

        return splitPoints;
    }
}
