/*
 * Drives the circuit map. It turns each lap's samples into geodetic map points, registers marker
 * and route overlays per lap or session key, and draws cursors, lap routes, sector ranges, split
 * markers, start/finish lines, pit markers and the track outline. A FlagChangedMessage configures
 * the map and sets mapLoaded; after that, RefreshMapAsync rebuilds lap data and session markers
 * and RedrawMapAsync paints them on the UI dispatcher. Cursor moves arrive as SyncTokenMessage or
 * BareSignalMessage and go through LoadMapDataAsync, which places every lap's cursor relative to a
 * reference lap according to session mode and graph mode. While a video plays,
 * VideoPlaybackSyncedCursorValue holds the graph cursor captured at play time, and cursors are
 * advanced from it by playback time. Sector editing commands change the edited split list and
 * publish confirmed splits as a SplitPointListMessage.
 */
using Melmevo.LapTiming;
using System.Collections.ObjectModel;
using System.Windows.Input;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Implementations.Messages;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Melmevo.Utilities;
using System.Windows;
using CircuitToolsV3.Implementations.Views;
using Melmevo.MapsLibrary.Model;
using Melmevo.MapsLibrary.Win.ViewModels;
using Melmevo.DataSource;
using Melmevo.Geodetics;
using CircuitToolsV3.Implementations.Controls;
using System.Windows.Media;
using static Melmevo.Utilities.Win.StaticHelpers;

namespace CircuitToolsV3.Implementations.Services;
#pragma warning disable CS8602, CS8600, CS8629
public partial class MapService : ServiceBase, IMapService, IInitializeService, IRecipient<SyncTokenMessage>, IRecipient<SplitEditCommandMessage>, IRecipient<FlagChangedMessage>, IRecipient<BareSignalMessage>, IRecipient<PlayerStateChangedMessage2>, IRecipient<StateChangedMessage>
{
    #region Private Fields

    /// <summary>
    /// Injected collaborators. _mapViewModel owns the map control and the lap, sector, start/finish
    /// and pit collections this service fills. The graph view model supplies the cursor and the
    /// conversions between cursor values, elapsed times and sample positions.
    /// </summary>
    private readonly IGeneralSettingsModel _generalSettingsModel;
    private readonly ISessionService _sessionService;
    private readonly IGraphViewModel _graphViewModel;
    private readonly IMapViewModel _mapViewModel;
    private readonly ISessionsModel _sessionsModel;
    private readonly ISessionsViewModel _sessionsViewModel;
    /// <summary>
    /// Each MapOverlayData maps a lap or session key to the Guid tag under which its overlay is
    /// registered. The seven fields from here are registered as marker overlays and the last three
    /// as route styles, so layer numbers count separately within each kind.
    /// </summary>
    private readonly MapOverlayData sessionCustomFinishStartLine = new MapOverlayData(0);
    private readonly MapOverlayData sessionStartFinishLine = new MapOverlayData(1);
    private readonly MapOverlayData sessionSplitPointLines = new MapOverlayData(2);
    private readonly MapOverlayData sessionPitEntry = new MapOverlayData(3);
    private readonly MapOverlayData sessionPitExit = new MapOverlayData(4);
    private readonly MapOverlayData lapRouteSamples = new MapOverlayData(5);
    private readonly MapOverlayData lapCursors = new MapOverlayData(6);
    private readonly MapOverlayData trackOutline = new MapOverlayData(0);
    private readonly MapOverlayData lapSectors = new MapOverlayData(1);
    private readonly MapOverlayData lap = new MapOverlayData(2);
    /// <summary>
    /// Set by FlagChangedMessage. Until then, refresh requests are deferred through
    /// refreshMapOnLoaded and redraws only update map visibility.
    /// </summary>
    private bool mapLoaded = false;
    /// <summary>
    /// Set when a refresh is asked for before the map is loaded, or when a StateChangedMessage
    /// carries true. The next refresh then zooms and centres, and FlagChangedMessage runs a full
    /// refresh instead of a plain redraw.
    /// </summary>
    private bool refreshMapOnLoaded = false;
    /// <summary>
    /// Backing field for VideoPlaybackSyncedCursorValue. It is non-null only between a Playing
    /// player state and the next other state.
    /// </summary>
    private double? videoPlaybackSyncedCursorValue;
    #endregion

    #region Constructors

    public MapService(IGeneralSettingsModel iGeneralSettingsModel, ISessionService iSessionService, IGraphViewModel iGraphViewModel, IMapViewModel iMapViewModel, ISessionsModel iSessionsModel, ISessionsViewModel iSessionsViewModel)
    {
        _generalSettingsModel = iGeneralSettingsModel;
        _sessionService = iSessionService;
        _graphViewModel = iGraphViewModel;
        _mapViewModel = iMapViewModel;
        _sessionsModel = iSessionsModel;
        _sessionsViewModel = iSessionsViewModel;
    }
    #endregion

    #region Properties

    /// <summary>
    /// The most recent elapsed time position on the map.
    /// </summary>
    private double? VideoPlaybackSyncedCursorValue { get => videoPlaybackSyncedCursorValue; set { SetProperty(ref videoPlaybackSyncedCursorValue, value); } }

    #endregion
    #region Public Methods

    /// <summary>
    /// Initialize the MapService.
    /// </summary>
    public void Initialize() =>
        Messenger.RegisterAll(this);
    /// <summary>
    /// Clear the map.
    /// </summary>
    /// <param name="fullReset">Whether to clear everything.</param>
    public void ClearMap(bool fullReset = true)
    {
        // Only the rendered points and map data are dropped; registered overlay tags stay, so
        // later redraws reuse the same Guids.
        _mapViewModel.Map.ResetMap();
        _mapViewModel.LapData.Clear();

        if (fullReset)
        {
            // LapModels is the source that LoadLapData rebuilds from, so a partial reset keeps it
            // and a full reset leaves nothing to rebuild.
            _mapViewModel.LapModels.Clear();
        }

        _mapViewModel.MapModel.Refresh();
    }

    /// <summary>
    /// Add lap to the map.
    /// </summary>
    /// <param name="iLapModel"></param>
    /// <param name="iLapViewModel"></param>
    public void AddLapToMap(ILapModel iLapModel, ILapViewModel iLapViewModel)
    {
        // Removing first makes re-adding the same key replace its LapModels entry instead of
        // adding a second one.
        RemoveLapFromMap(iLapModel.Key);

        // Add the new lap to the map data
        _mapViewModel.LapModels.Add((iLapModel, iLapViewModel));

        // Lap-level overlays are keyed by the lap key. RegisterTraceRenderers keeps an existing
        // Guid for a key, so a repeated call registers again under the same tag.
        RegisterTraceRenderers(iLapModel.Key, lapRouteSamples, () => new MapRouteSampleMarker());
        RegisterTraceRenderers(iLapModel.Key, lapCursors, () => new MapCursor());
        RegisterTraceRenderers(iLapModel.Key, lap, "LapRouteOverlayPathStyle");

        // Session-level overlays (outline, start/finish, splits, pit) are keyed by the session
        // that owns the lap, so laps from one session share them. They are skipped when no session
        // matches the lap key.
        var data = _sessionService.GetSessionModelAndLapModelMatchingKey(iLapModel.Key);

        if (data.sessionModel != null)
        {
            RegisterTraceRenderers(data.sessionModel.Key, trackOutline, "TrackOutlineRouteOverlayPathStyle");
            RegisterTraceRenderers(data.sessionModel.Key, sessionCustomFinishStartLine, () => new MapCustomFinishStartLine());
            RegisterTraceRenderers(data.sessionModel.Key, sessionStartFinishLine, () => new MapStartFinishLine());
            RegisterTraceRenderers(data.sessionModel.Key, sessionSplitPointLines, () => new MapSplitPoint());
            RegisterTraceRenderers(data.sessionModel.Key, sessionPitEntry, () => new MapPitIcon(true));
            RegisterTraceRenderers(data.sessionModel.Key, sessionPitExit, () => new MapPitIcon(false));
        }

        _mapViewModel.Map.ResetMap();

    }

    /// <summary>
    /// Apply map settings.
    /// </summary>
    public void ApplySettings()
    {
        _mapViewModel.SectorHighlighting = _generalSettingsModel.SectorHighlighting;
        _mapViewModel.SectorColourPalette = _generalSettingsModel.SectorColourPalette;
        // The setting is converted to the map library enum by its name. When the name has no
        // match, both provider properties keep their current values.
        if (Enum.TryParse(_generalSettingsModel.MapProvider.ToString(), out MapProvider mapStyle))
        {
            _mapViewModel.MapProvider = _generalSettingsModel.MapProvider;
            _mapViewModel.MapModel.MapProvider = mapStyle;
        }

        _mapViewModel.CenterOnVehicle = _generalSettingsModel.CentreOnVehicle;
    }

    /// <summary>
    /// Remove lap from the map.
    /// </summary>
    /// <param name="key"></param>
    public void RemoveLapFromMap(string key)
    {
        // Only the lap's cursor, sample markers and route go; sector and session overlays stay
        // registered because other laps can share them.
        RemoveMarkerOverlay(key, lapCursors);
        RemoveMarkerOverlay(key, lapRouteSamples);
        RemoveRouteOverlay(key, lap);
        _mapViewModel.LapModels.RemoveAll(l => string.Equals(l.Item1.Key, key));
        _mapViewModel.Map.ResetMap();
    }

    /// <summary>
    /// Refreshes the map view.
    /// </summary>
    public async Task RefreshMapAsync()
    {
        // Before the map control is configured, the request is remembered and replayed by
        // Receive(FlagChangedMessage).
        if (!mapLoaded)
        {
            refreshMapOnLoaded = true;
            return;
        }
        // The map zooms and centres only after a deferred refresh or when no lap data existed yet,
        // so routine refreshes keep the current view.
        var reloadLapDataIfNeeded = refreshMapOnLoaded || _mapViewModel.LapData.Count == 0;
        refreshMapOnLoaded = false;
        // LoadLapData fills collections bound to the view, so it runs on the UI thread. The steps
        // after it rely on this order: reference flags are set on the fresh data; start/finish,
        // sectors and pit markers are derived; cursors are placed without centring; then
        // everything is drawn.
        Application.Current.Dispatcher.Invoke(LoadLapData);
        UpdatePrimaryLaps();
        LoadStartFinishLine();
        UpdateSectors();
        LoadPitLane();
        await LoadMapDataAsync(null, false);
        await RedrawMapAsync(reloadLapDataIfNeeded);
    }

    /// <summary>
    /// Redraws the map based on the current lap data and map settings.
    /// </summary>
    /// <param name="zoomAndCentre">Whether to zoomAndCentre the map. True when switching tracks and false when updating the lap data.</param>
    public async Task RedrawMapAsync(bool zoomAndCentre)
    {
        // Without a loaded map only visibility is updated. RefreshMapAsync redraws once
        // FlagChangedMessage arrives.
        if (!mapLoaded)
        {
            _mapViewModel.UpdateMapVisibility();
            return;
        }
        // Asks for a single reference lap even in all-laps mode. This can build a new map data
        // view model that is not part of LapData.
        var referenceLapViewModel = GetMapDataViewModel(false, true);

        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            var sdn = IServiceHelper.GetService<ISessionsModel>();

            // Only the first session model drives session markers. With no sessions the lambda
            // returns before anything is drawn, lap cursors included.
            if (sdn.SessionModels.Count == 0)
            {
                return;
            }
            var sessionModel = sdn.SessionModels[0];

            if (sessionModel != null)
            {

                //It's possible the user hasn't selected a session, so we need to check for this
                if (_generalSettingsModel.AlwaysShowTrackOutline || _mapViewModel.MapProvider == MapProviderType.None)
                {

                    List<System.Windows.Point>? trackOutline = new();
                    if (sdn.UserDefinedCircuitLayoutSamples != null)
                    {
                        trackOutline = sdn.UserDefinedCircuitLayoutSamples;
                    }
                    else
                    {
                        var circuitModel = sdn.CircuitModels.FirstOrDefault(m => m.IsSelected);
                        if (circuitModel != null)//This should never be null after the above checks, but just in case
                        {
                            trackOutline = circuitModel.OutlineSamples;
                        }
                    }

                    if (trackOutline != null && trackOutline.Count > 0)
                    {
                        // The outline route may not be registered for this session yet, for
                        // example when no lap from it was added, so it is registered on first use.
                        if (!this.trackOutline.Tags.ContainsKey(sessionModel.Key))
                        {
                            RegisterTraceRenderers(sessionModel.Key, this.trackOutline, "TrackOutlineRouteOverlayPathStyle");
                        }
                        List<Geodetic> wgsPoints = [];
                        foreach (var sample in trackOutline)
                        {
                            // Outline samples are scaled by the arc-minute constants into degrees,
                            // with Y negated for latitude, then converted to radians as Geodetic
                            // takes them.
                            var latitude = sample.Y * LatitudeArcMinuteInDegrees * -1; // Need to invert for Latitude
                            var longitude = sample.X * LongitudeArcMinuteInDegrees;
                            wgsPoints.Add(new Geodetic(latitude.ToRadians(), longitude.ToRadians(), 0));
                        }
                        _mapViewModel.Map.UpdateRouteOverlay(this.trackOutline.Tags[sessionModel.Key], wgsPoints);
                    }
                }

                if (sessionCustomFinishStartLine.Tags.ContainsKey(sessionModel.Key))
                {
                    // StartFinish lists the start line first and a separate finish second when one
                    // exists (see LoadStartFinishLine). With two entries, the first is drawn as
                    // the custom finish/start marker. The last entry goes to the start/finish
                    // marker whenever that overlay is registered, so a single entry appears only
                    // there.
                    if (_mapViewModel.StartFinish.Count > 1)
                    {
                        _mapViewModel.Map.UpdateMarkersOverlay(sessionCustomFinishStartLine.Tags[sessionModel.Key], _mapViewModel.StartFinish.Take(1).Select(s => new MarkerOverlayPosition(s.Location, s.Heading)));
                    }
                }

                if (sessionStartFinishLine.Tags.ContainsKey(sessionModel.Key))
                {
                    _mapViewModel.Map.UpdateMarkersOverlay(sessionStartFinishLine.Tags[sessionModel.Key], _mapViewModel.StartFinish.TakeLast(1).Select(s => new MarkerOverlayPosition(s.Location, s.Heading)));
                }

                if (sessionPitEntry.Tags.ContainsKey(sessionModel.Key))
                {
                    // A null position for a missing pit entry or exit removes that marker.
                    _mapViewModel.Map.UpdateMarkerOverlay(sessionPitEntry.Tags[sessionModel.Key], _mapViewModel.PitEntry != null ? new MarkerOverlayPosition(_mapViewModel.PitEntry.Value.Location, _mapViewModel.PitEntry.Value.Heading) : null);
                }

                if (sessionPitExit.Tags.ContainsKey(sessionModel.Key))
                {
                    _mapViewModel.Map.UpdateMarkerOverlay(sessionPitExit.Tags[sessionModel.Key], _mapViewModel.PitExit != null ? new MarkerOverlayPosition(_mapViewModel.PitExit.Value.Location, _mapViewModel.PitExit.Value.Heading) : null);
                }

                if (referenceLapViewModel != null)
                {
                    List<MapDataPoint> sectorSplits = [];

                    // While editing, split markers come from the user's edited points; otherwise
                    // they are derived from the sector index ranges.
                    if (_mapViewModel.IsEditingSectors)
                    {
                        sectorSplits = _mapViewModel.EditedSectorSplits.ConvertAll(e => new MapDataPoint(e));
                    }
                    else
                    {
                        //The Start Finish line will be covered by the start/finish line marker, and therefore doesn't need to be rendered here. So we start at index 1
                        foreach (var sectorIndex in _mapViewModel.SectorIndexes)
                        {
                            // Each split marker sits on the sample just before its sector's first
                            // index. Example: sector 2 starting at index 150 gets its marker at
                            // point 149; a start index of 0 is clamped to 0.
                            if (sectorIndex.Key != _mapViewModel.SectorIndexes.First().Key)//Don't create marker at start/finish
                            {
                                var dataPointIndex = Math.Max(0, sectorIndex.Value.Item1 - 1);
                                sectorSplits.Add(referenceLapViewModel.DataPoints[dataPointIndex]);
                            }
                        }
                    }

                    if (sessionSplitPointLines.Tags.ContainsKey(sessionModel.Key))
                    {
                        _mapViewModel.Map.UpdateMarkersOverlay(sessionSplitPointLines.Tags[sessionModel.Key], sectorSplits.Select(m => new MarkerOverlayPosition(m.Location, m.Heading)));
                    }
                }
                UpdateCornerLabelsAndNotes(sessionModel);
            }
            //Update sectors
            if (referenceLapViewModel != null)
            {
                // In edit mode every sector route is emptied, so only the edited split markers
                // show.
                if (_mapViewModel.IsEditingSectors)
                {
                    foreach (var sectorIndex in _mapViewModel.SectorIndexes)
                    {
                        var tag = sectorIndex.Key.ToString();
                        _mapViewModel.Map.UpdateRouteOverlay(lapSectors.Tags[tag], []);
                    }
                }
                else
                {
                    foreach (var sectorIndex in _mapViewModel.SectorIndexes)
                    {
                        var tag = sectorIndex.Key.ToString();
                        // Registers the sector route on first use. Sector routes are keyed by
                        // sector number, not by lap.
                        RegisterTraceRenderers(tag, lapSectors, "LapSectorOverlayPathStyle");
                        if (_generalSettingsModel.SectorHighlighting)
                        {
                            //Extend the range by 1, unless we are at the start
                            var colour = _graphViewModel.SectorColours.ElementAtOrDefault(sectorIndex.Key - 1);
                            // The range starts one point early so adjacent sector routes join
                            // without a gap, and its end is clamped to the point count. Example:
                            // sector 2 with range (150, 300) draws points 149 to 299. Colours are
                            // looked up by sector number minus one; an index past the list yields
                            // the default colour.
                            var index = Math.Max(0, sectorIndex.Value.Item1 - 1);
                            var endIndex = Math.Min(sectorIndex.Value.Item2, referenceLapViewModel.DataPoints.Count);
                            _mapViewModel.Map.UpdateRouteOverlay(lapSectors.Tags[tag], referenceLapViewModel.DataPoints.Take(index..endIndex).Select(x => x.Location), colour);
                        }
                        else
                        {
                            _mapViewModel.Map.UpdateRouteOverlay(lapSectors.Tags[tag], []);
                        }
                    }
                }
            }

            //Draw lap cursors
            foreach (var item in _mapViewModel.LapData.ToList().OrderBy(x => x.IsReferenceLap))
            {
                // Sorting by IsReferenceLap puts false before true, so the reference lap's cursor
                // and route are drawn last. Each lap's route is repainted in its colour together
                // with its cursor.
                _mapViewModel.Map.UpdateMarkerOverlay(lapCursors.Tags[item.Key], new MarkerOverlayPosition(item.Cursor.Location, item.Cursor.Heading), item.Color);
                _mapViewModel.Map.UpdateRouteOverlay(this.lap.Tags[item.Key], item.DataPoints.Select(x => x.Location), item.Color);
            }

            //Zoom and center and lock map at current position
            if (zoomAndCentre)
            {
                // A full zoom runs the map's own zoom-to-markers command.
                ZoomAndCenter(true);
            }
        });
    }

    /// <summary>
    /// Updates the map when the selected sector ahs changed, for example to zoom in on the selected sector on the map.
    /// </summary>
    /// <param name="sectorNumber">The sector number.</param>
    public void SelectSector(int sectorNumber)
    {
        // Recomputes the sector index ranges from the reference lap. The overlays change on the
        // next redraw.
        UpdateSectors();
    }

    /// <summary>
    /// Set the control player cursor position on the map.
    /// </summary>
    ///<param name="elapsedTimeInSeconds">The player cursor time value.</param>
    ///<returns></returns>
    public async Task SetControllingPlayerCursorPositionAsync(decimal elapsedTimeInSeconds)
    {
        // StartNew receives an async lambda and the result is not unwrapped. The awaited task
        // therefore completes when the lambda hands back its inner task, not when LoadMapDataAsync
        // has finished.
        await Task.Factory.StartNew(async () =>
        {
            await LoadMapDataAsync((double)elapsedTimeInSeconds);
        });
    }



    /// <summary>
    /// Return the latitude and longitude of a given index.
    /// </summary>
    /// <param name="positionIndex">The position index of the data.</param>
    /// <returns>The latitude and longitude of the lap at the given index.</returns>
    public MapDataPoint? GetLocation(int positionIndex)
    {
        // Finds the reference lap's model and then its entry in LapData. Returns null when that
        // lap has no map data.
        var referenceLap = GetMapDataViewModel();
        var iLapModel = _mapViewModel.LapModels.FirstOrDefault(x => x.Item1.Key == referenceLap?.Key).Item1;
        var mapDataViewModel = _mapViewModel.LapData.FirstOrDefault(x => x.Key == iLapModel.Key);

        if (mapDataViewModel == null)
        {
            return null;
        }
        // The index is clamped to the lap's last usable sample: Count - 2 of the alignment channel
        // when one exists, otherwise the last sample model. Example: with 500 alignment entries,
        // 700 becomes 498 and -1 becomes 0.
        positionIndex = Math.Clamp(positionIndex, 0, (iLapModel.AlignmentChannel.Count > 0 ? iLapModel.AlignmentChannel.Count - 2 : iLapModel.SampleModels.Count - 1));  // get maximum position index
        return mapDataViewModel.DataPoints[positionIndex];
    }

    /// <summary>
    /// Return the latitude and longitude of a given split.
    /// </summary>
    /// <param name="splitPoint"></param>
    /// <returns>The latitude and longitude of s split.</returns>
    public MapDataPoint? GetLocation(SplitPoint? splitPoint)
    {
        if (splitPoint == null)
        {
            return null;
        }

        // Split coordinates are in arc minutes, so dividing by 60 gives degrees before the
        // conversion to radians.
        var start = new Geodetic(((double)splitPoint.LatitudeMinutes / 60).ToRadians(), ((double)splitPoint.LongitudeMinutes / 60).ToRadians(), 0);
        var end = new Geodetic(((double)splitPoint.LatitudeMinutesMinus10 / 60).ToRadians(), ((double)splitPoint.LongitudeMinutesMinus10 / 60).ToRadians(), 0);
        // CalculateHeading measures from its second argument to its first. The heading therefore
        // points from the Minus10 coordinate towards the split point itself.
        var heading = CalculateHeading(start, end);
        return new MapDataPoint(start, heading);
    }

    /// <summary>
    /// Create a splitPoint at the given position.
    /// </summary>
    /// <param name="cursorValue">the location where the split point will line will be drawn.</param>
    /// <param name="splitType">the type of split point</param>
    /// <param name="splitName">the name of the split</param>
    /// <returns>a SplitPoint data object of the given (cursor sample's) location.</returns>
    public SplitPoint? GetSplitPoint(double cursorValue, SplitType? splitType = null, string? splitName = null)
    {
        // Without a reference lap there is nothing to place the split on.
        var referenceLapModel = _sessionService.GetReferenceLapModelAndViewModel().iLapModel;

        if (referenceLapModel == null)
        {
            return null;
        }
        // The cursor value becomes a sample index on the reference lap. The split line is built
        // from that sample and the one before it, both clamped by GetLocation, so at index 0 both
        // are the same sample.
        var cursorPosition = _graphViewModel.CursorValueToPosition(referenceLapModel, cursorValue);
        var position = GetLocation(cursorPosition);
        var previousPosition = GetLocation(cursorPosition - 1);
        if (position != null && previousPosition != null)
        {
            // Radians are converted back to degrees and then to arc minutes, the units
            // SplitPoint.GetEcefSplitPoint takes. The later point is passed first.
            double endLatitude = position.Value.Location.Latitude.ToDegrees() / LatitudeArcMinuteInDegrees;
            double endLongitude = position.Value.Location.Longitude.ToDegrees() / LongitudeArcMinuteInDegrees;
            double startLatitude = previousPosition.Value.Location.Latitude.ToDegrees() / LatitudeArcMinuteInDegrees;
            double startLongitude = previousPosition.Value.Location.Longitude.ToDegrees() / LongitudeArcMinuteInDegrees;

            var splitPoint = SplitPoint.GetEcefSplitPoint((LatitudeMinutes)endLatitude, (LongitudeMinutes)endLongitude, (LatitudeMinutes)startLatitude, (LongitudeMinutes)startLongitude, 25);
            // Type and Name are overwritten only when supplied; otherwise the values from
            // GetEcefSplitPoint stay.
            if (splitType != null)
            {
                splitPoint.Type = splitType.Value;
            }
            if (splitName != null)
            {
                splitPoint.Name = splitName;
            }
            return splitPoint;
        }
        return null;
    }

    /// <summary>
    /// Set Map to "Zoom and center mode"
    /// </summary>
    /// <param name="full">Whether to zoom to the full map or just the selected sector.</param>
    public void ZoomAndCenter(bool full = false)
    {
        // A full zoom fits the map to all markers. Otherwise only the part of each lap visible in
        // the graph window is fitted.
        if (full)
        {
            if (_mapViewModel.Map.ZoomAndCenterMarkersCommand.CanExecute(null))
            {
                _mapViewModel.Map.ZoomAndCenterMarkersCommand.Execute(null);
            }
        }
        else
        {
            var referenceLap = GetMapDataViewModel();
            var iLapModel = _mapViewModel.LapModels.FirstOrDefault(x => x.Item1.Key == referenceLap?.Key).Item1;
            if (iLapModel != null && _graphViewModel.XAxis != null)
            {
                // The graph's visible x range is mapped to elapsed time on the reference lap.
                // Points of every lap inside that time window are collected, so laps are matched
                // by elapsed time, not distance.
                var minElapsedTime = _graphViewModel.CursorValueToElapsedTime(iLapModel, _graphViewModel.XAxis.ActualRange.Min);
                var maxElapsedTime = _graphViewModel.CursorValueToElapsedTime(iLapModel, _graphViewModel.XAxis.ActualRange.Max);
                var dataPoints = _mapViewModel.LapData.SelectMany(x => x.DataPoints.Where(y => y.ElapsedTime >= minElapsedTime && y.ElapsedTime <= maxElapsedTime));
                _mapViewModel.Map.ZoomAndCenter(dataPoints.Select(x => x.Location), 20);
            }
        }
    }

    /// <summary>
    /// Moves the cursor of the selected lap to the given elapsed time.
    /// </summary>
    /// <param name="elapsed">The elapsed time.</param>
    public void SetCursorPosition(double elapsed)
    {
        // In lap mode only a flagged reference lap is used. In all-laps mode the first entry in
        // LapData is moved.
        var mapDataViewModel = GetMapDataViewModel(true);
        if (mapDataViewModel == null)
        {
            return;
        }
        // FindPositionAtTime can return a fractional position. The cast truncates it to the sample
        // at or before that time, for example 12.7 becomes sample 12.
        var position = mapDataViewModel.FindPositionAtTime(elapsed);
        mapDataViewModel.Cursor = mapDataViewModel.DataPoints[(int)position];
    }
    #endregion

    #region Private Methods

    /// <summary>
    /// Loads the map data from the data source.
    /// </summary>
    private async Task LoadMapDataAsync(double? elapsedTimeInSeconds = null, bool centreOnVehicle = true)
    {
        // Snapshots let the loops below run without reading the live collections again.
        var mapDataViewModels = _mapViewModel.LapData.ToList();
        var laps = _graphViewModel.LapModels.ToList();
        // The reference is chosen in this order: the current reference, then one built from the
        // session's reference lap, then the lap whose last point has the smallest elapsed time.
        var referenceLapViewModel = GetMapDataViewModel();
        if (referenceLapViewModel == null)
        {
            var data = _sessionService.GetReferenceLapModelAndViewModel();
            if (data.iLapViewModel != null)
            {
                referenceLapViewModel = CreateMapDataViewModel(data.iLapModel, data.iLapViewModel);
            }
            else
            {
                referenceLapViewModel = mapDataViewModels.OrderBy(m => m.DataPoints.LastOrDefault().ElapsedTime).FirstOrDefault();
            }
        }

        var referenceLap = laps.FirstOrDefault(x => x.Key == referenceLapViewModel?.Key);
        // With no cursor value, no laps or no reference, every cursor marker is hidden on the UI
        // thread and nothing is positioned.
        if (double.IsNaN(_graphViewModel.CursorValue) || mapDataViewModels.Count == 0 || laps.Count == 0 || referenceLapViewModel == null || referenceLap == null)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null)
            {
                await dispatcher.InvokeAsync(() =>
                {
                    foreach (var iMapDataViewModel in mapDataViewModels)
                    {
                        _mapViewModel.Map.UpdateMarkerOverlay(lapCursors.Tags[iMapDataViewModel.Key], null);
                    }
                });
            }
            return;
        }

        // All-laps mode places every lap at the same elapsed time. That time comes from the video
        // when given, and from the graph cursor otherwise.
        if (_generalSettingsModel.SessionMode == SessionMode.All)//Sync Cursors using the sample interval between the first lap and the rest of the laps.
        {
            //Need to get map coordinates of rest of the laps by adding the cursorValue between the reference lap and the current lap.
            double elapsedTime;
            if (elapsedTimeInSeconds.HasValue)
            {
                elapsedTime = elapsedTimeInSeconds.Value;
            }
            else
            {
                //Back to Back, just sync to the primary graph.
                elapsedTime = _graphViewModel.CursorValue;
            }

            foreach (var mapDataViewModel in mapDataViewModels)
            {
                var interpolatedReferencePosition = mapDataViewModel.FindPositionAtTime(elapsedTime);
                mapDataViewModel.SetInterpolatedPosition(interpolatedReferencePosition);
            }

        }
        else//Sync Cursors using the sample interval between the reference lap and the current lap.
        {
            // In lap mode the graph cursor is first converted to elapsed time on the reference
            // lap.
            var elapsedTime = _graphViewModel.CursorValue;

            var elapsedTimeFromReferenceLap = _graphViewModel.CursorValueToElapsedTime(referenceLap, elapsedTime);

            double referencePosition;//this is the video playback controlling lap.

            // During playback the reference lap starts from its position when playback began and
            // is advanced by the playback time since then. Example: a synced cursor at 30 s and
            // video at 34 s move the reference 4 s past its 30 s position.
            if (elapsedTimeInSeconds.HasValue && VideoPlaybackSyncedCursorValue != null)
            {
                var referenceSynchedCursorValue = _graphViewModel.CursorValueToElapsedTime(referenceLap, VideoPlaybackSyncedCursorValue.Value);

                var elapsedTimeFromReferenceLapPosition = referenceLapViewModel.FindPositionAtTime(referenceSynchedCursorValue);
                var deltaElapsedTime = elapsedTimeInSeconds.Value - referenceSynchedCursorValue;

                referencePosition = referenceLapViewModel.FindPositionAfterTime(elapsedTimeFromReferenceLapPosition, deltaElapsedTime);
            }
            else
            {
                referencePosition = referenceLapViewModel.FindPositionAtTime(elapsedTimeFromReferenceLap);
            }

            referenceLapViewModel.SetInterpolatedPosition(referencePosition);

            // Every other lap is placed relative to the reference. Laps with no matching graph lap
            // model are skipped.
            foreach (var mapData in mapDataViewModels.Where(x => !x.IsReferenceLap))
            {
                var lap = laps.FirstOrDefault(x => x.Key == mapData.Key);
                if (lap == null)
                {
                    continue;
                }

                double offsetPosition;

                if (elapsedTimeInSeconds.HasValue && VideoPlaybackSyncedCursorValue != null)
                {
                    // With a video, time mode uses the video time directly. Distance mode starts
                    // from the sample at the synced cursor distance. The remaining mode starts
                    // from the aligned position of the synced reference sample. The latter two
                    // then add the playback time since play began.
                    if (_graphViewModel.GraphMode == GraphMode.Time)
                    {
                        offsetPosition = mapData.FindPositionAtTime(elapsedTimeInSeconds.Value);
                    }
                    else if (_graphViewModel.GraphMode == GraphMode.Distance)
                    {
                        var referenceVideoPlaybackSyncedElapsedTime = _graphViewModel.CursorValueToElapsedTime(referenceLap, VideoPlaybackSyncedCursorValue.Value);

                        var targetPositionIndex = lap.FindPositionAtDistance(VideoPlaybackSyncedCursorValue.Value);
                        var deltaElapsedTime = elapsedTimeInSeconds.Value - referenceVideoPlaybackSyncedElapsedTime;


                        offsetPosition = mapData.FindPositionAfterTime(targetPositionIndex, deltaElapsedTime);
                    }
                    else
                    {
                        var referenceVideoPlaybackSyncedElapsedTime = _graphViewModel.CursorValueToElapsedTime(referenceLap, VideoPlaybackSyncedCursorValue.Value);
                        var referencePositionAtTime = referenceLapViewModel.FindPositionAtTime(referenceVideoPlaybackSyncedElapsedTime);

                        var offsetReferencePositionAtTime = lap.GetAlignmentPosition(referencePositionAtTime);
                        var deltaElapsedTime = elapsedTimeInSeconds.Value - referenceVideoPlaybackSyncedElapsedTime;
                        offsetPosition = mapData.FindPositionAfterTime(offsetReferencePositionAtTime, deltaElapsedTime);
                    }
                }
                else
                {
                    // The cursor time has passed the end of the reference lap while this lap runs
                    // longer, so the reference position alone cannot place it.
                    if (referenceLapViewModel.DataPoints.Last().ElapsedTime <= elapsedTimeFromReferenceLap && mapData.DataPoints.Last().ElapsedTime > referenceLapViewModel.DataPoints.Last().ElapsedTime)//All laps are downsampled, this is mainly a session mode all case, but could happen elsewhere too if the lap lengths are drastically different.
                    {
                        if (_graphViewModel.GraphMode == GraphMode.Time)
                        {
                            offsetPosition = mapData.FindPositionAtTime(elapsedTimeFromReferenceLap);
                        }
                        else if (_graphViewModel.GraphMode == GraphMode.Distance)
                        {
                            offsetPosition = lap.FindPositionAtDistance(elapsedTime);
                        }
                        else
                        {
                            // The last reference sample is aligned onto this lap and then advanced
                            // by the overshoot. Example: a reference ending at 90 s with the
                            // cursor at 93 s moves this lap 3 s past the position aligned to that
                            // last sample.
                            var lapLength = referenceLapViewModel.DataPoints.Count - 1;
                            var offsetReferencePositionAtTime = lap.GetAlignmentPosition(lapLength);
                            var deltaElapsedTime = elapsedTimeFromReferenceLap - referenceLapViewModel.DataPoints.Last().ElapsedTime;
                            offsetPosition = mapData.FindPositionAfterTime(offsetReferencePositionAtTime, deltaElapsedTime);
                        }
                    }
                    else
                    {
                        if (_graphViewModel.GraphMode == GraphMode.Time)
                        {
                            offsetPosition = mapData.FindPositionAtTime(elapsedTimeFromReferenceLap);
                        }
                        else if (_graphViewModel.GraphMode == GraphMode.Distance)
                        {
                            // In distance mode the graph cursor value is a distance, so it goes
                            // straight to FindPositionAtDistance.
                            offsetPosition = lap.FindPositionAtDistance(elapsedTime);
                        }
                        else
                        {
                            // Otherwise the reference position is mapped through the lap's
                            // alignment channel.
                            offsetPosition = lap.GetAlignmentPosition(referencePosition);
                        }
                    }
                }

                mapData.SetInterpolatedPosition(offsetPosition);
            }
        }

        // Drawing is handed to the dispatcher. As with the other StartNew calls given async
        // lambdas, the outer await does not wait for the drawing to finish.
        await Task.Factory.StartNew(async () =>
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null)
            {
                await dispatcher.InvokeAsync(() =>
                {
                    IMapDataViewModel? lapToCentreOn = null;
                    List<IMapDataViewModel> cursorLaps = [];
                    // Cursors are visited in the order the tag dictionary enumerates them. The
                    // first lap matching the reference is held back and appended, so its marker is
                    // drawn last and on top; it is also the lap centred on.
                    foreach (var lapCursorTag in lapCursors.Tags)
                    {
                        var mapData = mapDataViewModels.FirstOrDefault(x => x.Key == lapCursorTag.Key);
                        if (mapData != null)
                        {
                            // The reference lap cursor is drawn last so that it is on top
                            if (lapToCentreOn == null && (mapData.Key == referenceLapViewModel.Key || mapData.IsReferenceLap))
                            {
                                lapToCentreOn = mapData;
                                continue;
                            }
                            cursorLaps.Add(mapData);
                        }
                    }

                    if (lapToCentreOn != null)
                    {
                        cursorLaps.Add(lapToCentreOn);
                    }

                    foreach (var item in cursorLaps)
                    {
                        _mapViewModel.Map.UpdateMarkerOverlay(lapCursors.Tags[item.Key], new MarkerOverlayPosition(item.Cursor.Location, item.Cursor.Heading), item.Color);
                    }

                    // Centring is skipped while a sector is selected, unless a video is playing,
                    // so a sector view is not pulled away by cursor moves.
                    if (centreOnVehicle && (VideoPlaybackSyncedCursorValue.HasValue || !_mapViewModel.SelectedSector.HasValue))
                    {
                        LapPrimaryChanged(lapToCentreOn);
                    }
                });
            }
        });
    }

    /// <summary>
    /// Clears the map and rebuilds the map data of every lap.
    /// </summary>
    private void LoadLapData()
    {
        // Existing map data is replaced, not merged. Laps whose view model cannot be created are
        // left out of LapData.
        ClearMap(false);
        foreach (var (lapModel, lapViewModel) in _mapViewModel.LapModels.ToList())
        {
            var mapDataViewModel = CreateMapDataViewModel(lapModel, lapViewModel);
            if (mapDataViewModel != null)
            {
                _mapViewModel.LapData.Add(mapDataViewModel);
            }
        }
    }

    /// <summary>
    /// Load the pit lane position.
    /// </summary>
    private void LoadPitLane()
    {
        // Without a selected session both pit markers are cleared. Otherwise a missing pit split
        // yields null through GetLocation.
        if (_sessionService.GetSelectedSession() == null)
        {
            _mapViewModel.PitEntry = null;
            _mapViewModel.PitExit = null;
        }
        else
        {
            _mapViewModel.PitEntry = GetLocation(_sessionsModel.PitEntrance);
            _mapViewModel.PitExit = GetLocation(_sessionsModel.PitExit);
        }
    }

    /// <summary>
    /// Update primary lap on map delegate.
    /// </summary>
    private void UpdatePrimaryLaps()
    {
        List<ILapViewModel?> selectedLaps = [];
        // In lap mode the selected laps are requested by message. With no response the list stays
        // empty and every lap loses its reference flag.
        if (_generalSettingsModel.SessionMode == SessionMode.Laps)
        {
            var lapViewModelMessage = LapListRequestMessage.Create();
            Messenger.Send(lapViewModelMessage);
            if (lapViewModelMessage.HasReceivedResponse)
            {
                selectedLaps = lapViewModelMessage.Response;
            }
        }
        else
        {
            // In all-laps mode each session's whole-session view model stands in for a lap.
            selectedLaps = _sessionsViewModel.SessionViewModels.Select(v => v.WholeSessionViewModel).ToList();
        }

        var lapViewModels = _mapViewModel.LapData.ToList();
        foreach (var lapDataViewModel in lapViewModels)
        {
            var primaryLap = selectedLaps.Find(x => x?.Key == lapDataViewModel.Key);

            // A lap is the reference only if a matching selected lap exists and is itself flagged
            // as reference.
            lapDataViewModel.IsReferenceLap = primaryLap is { IsReferenceLap: true };
        }
    }

    /// <summary>
    /// Create mapData model.
    /// </summary>
    /// <param name="iLapModel"></param>
    /// <param name="iLapViewModel"></param>
    /// <returns>The mapDataViewModel</returns>
    private IMapDataViewModel? CreateMapDataViewModel(ILapModel iLapModel, ILapViewModel iLapViewModel)
    {
        if (iLapModel == null || iLapViewModel == null)
        {
            return null;
        }
        // Channel names are looked up in localised form; a missing entry becomes an empty name.
        var elapsedTime = LocalizationService.Instance["ChannelName_ElapsedTime"] ?? string.Empty;
        var sectorNumber = LocalizationService.Instance["ChannelName_SectorNumber"] ?? string.Empty;
        var deltaT = LocalizationService.Instance["ChannelName_Delta"] ?? string.Empty;
        // A null from the IoC container gives a null result, the same as null inputs.
        var mapDataViewModel = Ioc.Default.GetService<IMapDataViewModel>();
        if (mapDataViewModel == null)
        {
            return null;
        }

        mapDataViewModel.Key = iLapModel.Key;
        mapDataViewModel.Color = iLapViewModel.DisplayColour;
        var previousSample = iLapModel.SampleModels.ElementAtOrDefault(0);
        // Elapsed times are made relative to the first sample, so every lap's map data starts at
        // 0. Example: a first sample at 1234.5 s and a later one at 1240.0 s become 0 and 5.5.
        var elapsedTimeAtPreviousSample = previousSample == null ? 0 : previousSample.GetChannelValue(elapsedTime);

        foreach (var sample in iLapModel.SampleModels)
        {
            var elapsed = (sample.GetChannelValue(elapsedTime) - elapsedTimeAtPreviousSample);//normalised for an offset start time. Not needed start from zero when we have a session with multiple start times.
            // Latitude and longitude channel values are scaled by the arc-minute constants into
            // degrees and stored as radians. Height is kept as the altitude.
            var latitude = sample.GetChannelValue(VBoxChannel.Latitude) * LatitudeArcMinuteInDegrees;
            var longitude = sample.GetChannelValue(VBoxChannel.Longitude) * LongitudeArcMinuteInDegrees;
            var altitude = sample.GetChannelValue(VBoxChannel.Height);
            var heading = sample.GetChannelValue(VBoxChannel.Heading);
            var lapSectorNumber = (int)sample.GetChannelValue(sectorNumber);
            var speed = sample.GetChannelValue(VBoxChannel.SpeedKph);
            var deltaTimeToReference = sample.GetChannelValue(deltaT);

            mapDataViewModel.DataPoints.Add(new MapDataPoint(elapsed, new Geodetic(latitude.ToRadians(), longitude.ToRadians(), altitude), heading, lapSectorNumber, speed, deltaTimeToReference));
        }

        // The cursor starts on the first point, or on the default point when the lap has no
        // samples.
        mapDataViewModel.Cursor = mapDataViewModel.DataPoints.FirstOrDefault();

        return mapDataViewModel;
    }

    /// <summary>
    /// Whenever a map location is clicked.
    /// </summary>
    /// <param name="sender">the location where the user clicked on the map.</param>
    /// <param name="e"></param>
    private void LapDataViewModel_PositionSelected(object? sender, (Geodetic position, Dictionary<Guid, (int index, Geodetic position, double distance)> positions) e)
    {
        if (VideoPlaybackSyncedCursorValue != null)
        {
            return;//Don't allow the map to jump around if the user is manipulating a video.
        }
        var referenceLap = GetMapDataViewModel();
        // Clicks are matched only against the reference lap's route, whose Guid is looked up by
        // lap key.
        if (referenceLap is null || !lap.Tags.TryGetValue(referenceLap.Key, out var referenceLapGuid))
        {
            return;
        }
        // Alternatively we could get the distance may be able to use ecef and get the straight line distance using pythagoras. This would be faster than doing geometry on a spherical earth.
        var point = e.positions.Where(x => x.Key == referenceLapGuid).OrderBy(x => x.Value.distance).FirstOrDefault();

        // e.positions holds, per route Guid, the nearest sample index and its distance from the
        // click; the nearest match on the reference route is taken. A click at or beyond the gate
        // width counts as off the track and clears the current sector selection, if there is one.
        if (point.Value.distance >= (_generalSettingsModel.GateWidthMetres))
        {
            if (!_graphViewModel.CurrentSectorBarItem.IsEmpty())
            {
                // CurrentSectorBarItem.Index is zero-based while sector numbers start at 1, hence
                // the + 1.
                IServiceHelper.Send(SectorClearMessage.Create(_graphViewModel.CurrentSectorBarItem.Index + 1, SectorClearMessage.DisplaySource.Map));
            }
            return;
        }

        // With Ctrl held or a sector already selected, a click in a different sector sends a
        // SectorClearMessage for that sector's number.
        if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl) || !_graphViewModel.CurrentSectorBarItem.IsEmpty())
        {
            if (referenceLap.DataPoints.Count > point.Value.index)
            {
                var sector = referenceLap.DataPoints[point.Value.index].SectorNumber;
                if (sector != _graphViewModel.CurrentSectorBarItem.Index + 1)
                {
                    IServiceHelper.Send(SectorClearMessage.Create(sector, SectorClearMessage.DisplaySource.Map));
                }
            }
        }

        var iLapModel = _sessionService.GetLapModel(referenceLap.Key);
        if (iLapModel == null)
        {
            return;
        }

        //Common Code above here
        {
            // Moves the graph cursor to the clicked sample. In time mode it uses the sample's
            // elapsed time, in distance mode that time converted to distance, and otherwise the
            // sample index.
            var midX = point.Value.index;

            if (midX < referenceLap.DataPoints.Count) //The write out will now be at different locations, if the lap start has been trimmed and resampled.
            {
                var width = referenceLap.DataPoints[midX].ElapsedTime;

                _graphViewModel.CursorValue = _graphViewModel.GraphMode switch
                {
                    GraphMode.Time => width,
                    GraphMode.Distance => _graphViewModel.VideoCursorToDistanceCursor(width),
                    _ => midX,
                };
            }
        }
    }

    /// <summary>
    /// Center on vehicle.
    /// </summary>
    /// <param name="lapDataToCenterOn"></param>
    private void LapPrimaryChanged(IMapDataViewModel? lapDataToCenterOn = null)
    {
        // Does nothing while centring on the vehicle is off. Without an explicit lap it falls back
        // to the flagged reference lap only.
        if (!_mapViewModel.CenterOnVehicle)
        {
            return;
        }
        lapDataToCenterOn ??= GetMapDataViewModel(true);

        if (lapDataToCenterOn == null)
        {
            return;
        }

        // Errors from positioning the map are swallowed, so a cursor update never fails because of
        // them.
        try
        {
            _mapViewModel.Map.SetMapPosition(lapDataToCenterOn.Cursor.Location);
        }
        catch
        {
            //Catch just in case anything unexpected has happened
        }
    }

    /// <summary>
    /// Returns the initial great-circle bearing in degrees, clockwise from north, from
    /// previousPosition to position; both inputs are in radians. Atan2 yields -180 to 180, so
    /// adding 360 and taking the remainder maps the result into 0 up to 360. For example, -90
    /// becomes 270.
    /// </summary>
    private static double CalculateHeading(Geodetic position, Geodetic previousPosition)
    {
        var startLat = previousPosition.Latitude;
        var startLong = previousPosition.Longitude;
        var endLat = position.Latitude;
        var diffLong = position.Longitude - startLong;
        var y = Math.Sin(diffLong) * Math.Cos(endLat);
        var x = Math.Cos(startLat) * Math.Sin(endLat) - Math.Sin(startLat) * Math.Cos(endLat) * Math.Cos(diffLong);

        return ((Math.Atan2(y, x).ToDegrees() + 360) % 360);
    }

    /// <summary>
    /// Interpolates between two neighbouring map points at the fraction targetPositionIndex of the
    /// gap between their elapsed times; 0 or less is replaced with 0.5, the midpoint. Example:
    /// start 10.0 s, end 10.2 s and 0.25 give 10.05 s, with position, altitude, speed and DeltaT a
    /// quarter of the way along. Heading goes the short way round, and the sector number is the
    /// start point's.
    /// </summary>
    private static MapDataPoint InterpolatePoints(MapDataPoint start, MapDataPoint end, double targetPositionIndex)
    {
        if (targetPositionIndex <= 0)
        {
            targetPositionIndex = 0.5;
        }

        // The fractionalTime below works out to targetPositionIndex again whenever the two elapsed
        // times differ.
        var targetElapsedTime = start.ElapsedTime + targetPositionIndex * (end.ElapsedTime - start.ElapsedTime);

        // Calculate the fractional part of the targetPositionIndex
        var fractionalTime = (targetElapsedTime - start.ElapsedTime) / (end.ElapsedTime - start.ElapsedTime);  // fractional part of the index

        var latitude = start.Location.Latitude + (end.Location.Latitude - start.Location.Latitude) * fractionalTime;
        var longitude = start.Location.Longitude + (end.Location.Longitude - start.Location.Longitude) * fractionalTime;
        var altitude = start.Location.Altitude + (end.Location.Altitude - start.Location.Altitude) * fractionalTime;

        var heading = InterpolateHeading(start.Heading, end.Heading, fractionalTime);
        var speed = start.Speed + (end.Speed - start.Speed) * fractionalTime;
        var deltaT = start.DeltaT + (end.DeltaT - start.DeltaT) * fractionalTime;

        return new MapDataPoint(targetElapsedTime, new Geodetic(latitude, longitude, altitude), heading, start.SectorNumber, speed, deltaT);
    }

    /// <summary>
    /// Blends two headings along the shorter arc. Example: 350 to 10 at 0.5 gives a difference of
    /// -340, wrapped to 20, so the result is 360, normalised to 0, not 180.
    /// </summary>
    internal static double InterpolateHeading(double startPoint, double endPoint, double fractionalTime)
    {
        // Will in most cases be applied to sample data without effect as the sample data isn't fractional

        // Make sure both values are between 0 and 360
        startPoint = NormaliseAngle(startPoint);
        endPoint = NormaliseAngle(endPoint);

        // Calculate the difference between the two values
        var difference = endPoint - startPoint;

        // If the difference is greater than half the range, we need to change the direction
        if (difference > 180)
        {
            difference -= 360;
        }
        else if (difference < -180)
        {
            difference += 360;
        }

        // Interpolate the angle based on the fractional time
        return NormaliseAngle(startPoint + fractionalTime * difference);
    }

    /// <summary>
    /// The C# remainder keeps the sign of the dividend, so a negative remainder is shifted up by
    /// 360. For example, -30 gives 330 and 720 gives 0.
    /// </summary>
    internal static double NormaliseAngle(double angle)
    {
        // First, ensure the angle is within 0 to 360
        angle %= 360;
        if (angle < 0)
        {
            angle += 360;
        }

        return angle; // Now it's within the range 0 to 360
    }

    /// <summary>
    /// Return the lap model view model based on the process mode and the previously selected tabs.
    /// </summary>
    /// <param name="selectedLapsOnly">Whether only a lap marked as reference may be returned.</param>
    /// <param name="alwaysGetSingleLap">Whether a single reference lap is built when all laps are processed together.</param>
    /// <returns>The Lap view model.</returns>
    private IMapDataViewModel? GetMapDataViewModel(bool selectedLapsOnly = false, bool alwaysGetSingleLap = false)
    {
        // In all-laps mode with alwaysGetSingleLap, a new instance is built from the flagged
        // reference lap, or else the lap with the shortest duration; without that flag the first
        // LapData entry is returned. In lap mode the flagged LapData entry is preferred. Unless
        // selectedLapsOnly is set, a new one is otherwise built from the shortest lap in
        // LapModels. Built instances are not added to LapData.
        IMapDataViewModel? mapDataViewModel;
        if (_generalSettingsModel.SessionMode == SessionMode.All)
        {
            if (alwaysGetSingleLap)
            {
                var (iLapModel, iLapViewModel) = _sessionService.GetAllLapModelsAndLapViewModels();

                var referenceLapViewModel = iLapViewModel.Where(lapViewModel => lapViewModel.IsReferenceLap).FirstOrDefault();
                referenceLapViewModel ??= iLapViewModel.OrderBy(x => x.Duration).FirstOrDefault();

                var referenceLapModel = iLapModel.FirstOrDefault(x => x.Key == referenceLapViewModel?.Key);
                return CreateMapDataViewModel(referenceLapModel, referenceLapViewModel);
            }

            return _mapViewModel.LapData.FirstOrDefault();
        }

        mapDataViewModel = _mapViewModel.LapData.FirstOrDefault(x => x.IsReferenceLap);
        if (mapDataViewModel == null && !selectedLapsOnly)
        {
            var lap = _mapViewModel.LapModels.OrderBy(x => x.Item2.Duration).FirstOrDefault();
            mapDataViewModel = CreateMapDataViewModel(lap.Item1, lap.Item2);
        }

        return mapDataViewModel;
    }

    /// <summary>
    /// Get the route overlay if it exists.
    /// </summary>
    /// <param name="key"></param>
    /// <param name="data"></param>
    /// <param name="createShape"></param>
    private void RegisterTraceRenderers(string key, MapOverlayData data, Func<object> createShape)
    {
        // A key keeps its Guid until its overlay is removed, so registering again reuses the tag.
        // The marker factory is registered on the data's layer on every call.
        if (!data.Tags.TryGetValue(key, out var tag))
        {
            tag = Guid.NewGuid();
            data.Tags[key] = tag;
        }

        _mapViewModel.Map.RegisterMarkerOverlay(tag, createShape, data.LayerIndex);
    }

    /// <summary>
    /// Create new overlay for given key and data type.
    /// </summary>
    /// <param name="key"></param>
    /// <param name="data"></param>
    /// <param name="styleResourceKey"></param>
    private void RegisterTraceRenderers(string key, MapOverlayData data, string styleResourceKey)
    {
        // Reuses tags the same way as the marker overload, but registers a route style named by a
        // resource key.
        if (!data.Tags.TryGetValue(key, out var tag))
        {
            tag = Guid.NewGuid();
            data.Tags[key] = tag;
        }
        _mapViewModel.Map.RegisterRouteStyle(tag, styleResourceKey, data.LayerIndex);
    }

    /// <summary>
    /// Removes the marker overlay from the map.
    /// </summary>
    /// <param name="key"></param>
    /// <param name="data"></param>
    private void RemoveMarkerOverlay(string key, MapOverlayData data)
    {
        // Hides the marker by passing null, then forgets the tag, so a later registration gets a
        // new Guid.
        if (data.Tags.TryGetValue(key, out var tag) == true)
        {
            _mapViewModel.Map.UpdateMarkerOverlay(tag, null);
            data.Tags.Remove(key);
        }
    }

    /// <summary>
    /// Removes the route overlay.
    /// </summary>
    /// <param name="key"></param>
    /// <param name="data"></param>
    private void RemoveRouteOverlay(string key, MapOverlayData data)
    {
        // Empties the route, then forgets its tag, so a later registration gets a new Guid.
        if (data.Tags.TryGetValue(key, out var tag) == true)
        {
            _mapViewModel.Map.UpdateRouteOverlay(tag, []);
            data.Tags.Remove(key);
        }
    }

    /// <summary>
    /// Setup default context menu.
    /// </summary>
    private void AddDefaultContextMenus()
    {
        // While sectors are being edited, the menu keeps only the highlighting, centring and zoom
        // items. The full menu adds sector editing, start/finish and pit lane items.
        if (_mapViewModel.IsEditingSectors)
        {
            _mapViewModel.Map.ContextMenu = new ObservableCollection<ContextMenuItemViewModel>
            {
                new (Properties.Resources.SectorHighlightingToggle, MapView.ToggleSectorHighlightingCommand),
                null,
                new ContextMenuItemViewModel (Properties.Resources.CentreOnVehicleToggle, new RelayCommand(ToggleCenterOnVehicle)),
                new (Properties.Resources.ResetZoom, MapView.ZoomAndCentreCommand),
            };
        }
        else
        {
            // Add context menu items that are common to all modes
            _mapViewModel.Map.ContextMenu = new ObservableCollection<ContextMenuItemViewModel>
            {
                new (Properties.Resources.EditSectors, MapView.EditSectorsCommand),
                new (Properties.Resources.SectorHighlightingToggle, MapView.ToggleSectorHighlightingCommand),
                null,
                new (Properties.Resources.SetStartFinishLine, MapView.SetCustomStartFinishCommand),
                new (Properties.Resources.SetSeparateFinish, MapView.SetSeparateFinishCommand),
                new (Properties.Resources.ResetStartFinish, MapView.DefaultStartFinishCommand),
                null,
                new (Properties.Resources.MarkEntrance, MapView.MarkPitLaneEntranceCommand),
                new (Properties.Resources.MarkExit, MapView.MarkPitLaneExitCommand),
                new (Properties.Resources.ClearPitLane, MapView.ClearPitLaneCommand),
                null,
                new ContextMenuItemViewModel (Properties.Resources.CentreOnVehicleToggle, new RelayCommand(ToggleCenterOnVehicle)),
                new (Properties.Resources.ResetZoom, MapView.ZoomAndCentreCommand),
            };
        }
    }

    /// <summary>
    /// Toggle the center of the map to vehicle.
    /// </summary>
    private void ToggleCenterOnVehicle()
    {
        _mapViewModel.CenterOnVehicle = !_mapViewModel.CenterOnVehicle;
    }

    /// <summary>
    /// Updates the lap cursors unless a video is controlling the playback.
    /// </summary>
    private async void UpdateCursorPositions()
    {
        // Being async void, this handler catches and logs every exception itself. Updates are
        // skipped while a video drives the cursor. Unwrap makes the await last until
        // LoadMapDataAsync has returned.
        try
        {
            if (VideoPlaybackSyncedCursorValue == null)
            {
                await Task.Factory.StartNew(() => UpdateMapPositionAsync()).Unwrap();
            }
        }
        catch (Exception e)
        {
            RLLogger.GetLogger().LogException(e, false);
        }
    }

    /// <summary>
    /// Updates the lap cursors and centres on the vehicle.
    /// </summary>
    private async Task UpdateMapPositionAsync()
    {
        await LoadMapDataAsync(null, true);
    }

    /// <summary>
    /// Load the sector idexes.
    /// </summary>
    private void UpdateSectors()
    {
        // Works on the single reference lap, which is built afresh in all-laps mode.
        var referenceLapViewModel = GetMapDataViewModel(false, true);

        if (referenceLapViewModel == null)
        {
            return;
        }

        // Pairs each point with its index and groups by sector number. Each sector maps to (first
        // index, last index + 1), an end-exclusive range. Example: sector numbers 1,1,1,2,2,3 give
        // 1→(0,3), 2→(3,5), 3→(5,6). A number that reappears later is merged into one group
        // spanning its first to its last point.
        var sectorIndexes = referenceLapViewModel.DataPoints.Select((s, i) => (s, i))
                                                            .GroupBy(s => s.s.SectorNumber)
                                                            .ToList();

        _mapViewModel.SectorIndexes = sectorIndexes.ToDictionary(s => s.First().s.SectorNumber, s => (s.First().i, s.Last().i + 1));
        // In user-defined mode the edit list is rebuilt with a point at each sector's end index,
        // skipping ends not below the last index. In the example above only point 3 is added,
        // because ends 5 and 6 are not below Count - 1 = 5.
        if (_generalSettingsModel.SectorGenerationMode == SectorGenerationMode.UserDefined)
        {
            _mapViewModel.EditedSectorSplits.Clear();
            foreach (var sectorIndex in _mapViewModel.SectorIndexes)
            {
                var index = sectorIndex.Value.Item2;
                if (index < referenceLapViewModel.DataPoints.Count - 1)
                {
                    _mapViewModel.EditedSectorSplits.Add(new MapDataPoint(referenceLapViewModel.DataPoints[index]));
                }
            }
        }
    }

    /// <summary>
    /// LoadStartFinishLine data based on the sessions splits.
    /// </summary>
    private void LoadStartFinishLine()
    {
        // A custom start/finish from the sessions model takes precedence, with its separate finish
        // added after it. Otherwise the first Start or StartLoop split and the first Finish split
        // are used. A start, when present, is always first, which RedrawMapAsync relies on; if
        // only a finish exists, the list holds just that.
        _mapViewModel.StartFinish.Clear();
        List<SplitPoint> startFinishLocations = [];
        //Get custom start finish location
        if (_sessionsModel.StartFinish != null)
        {
            startFinishLocations = [_sessionsModel.StartFinish];

            if (_sessionsModel.Finish != null)
            {
                startFinishLocations.Add(_sessionsModel.Finish);
            }
        }
        else
        {
            var start = _sessionsModel.Splits.Find(x => x.Type == SplitType.Start || x.Type == SplitType.StartLoop);
            var finish = _sessionsModel.Splits.Find(x => x.Type == SplitType.Finish);

            if (start != null)
            {
                startFinishLocations = [start];
            }

            if (finish != null)
            {
                startFinishLocations.Add(finish);
            }
        }

        if (startFinishLocations.Count > 0)
        {
            foreach (var startFinishLocation in startFinishLocations)
            {
                // Arc-minute coordinates become degrees and then radians, and the heading runs
                // from the Minus10 point towards the line's own point. The split point is kept on
                // the map point so Confirm can send it back with the sector splits.
                var start = new Geodetic((startFinishLocation.LatitudeMinutes.ToDouble(null) * LatitudeArcMinuteInDegrees).ToRadians(), (startFinishLocation.LongitudeMinutes.ToDouble(null) * LongitudeArcMinuteInDegrees).ToRadians(), 0);
                var end = new Geodetic((startFinishLocation.LatitudeMinutesMinus10.ToDouble(null) * LatitudeArcMinuteInDegrees).ToRadians(), (startFinishLocation.LongitudeMinutesMinus10.ToDouble(null) * LongitudeArcMinuteInDegrees).ToRadians(), 0);
                var heading = CalculateHeading(start, end);

                _mapViewModel.StartFinish.Add(new MapDataPoint(start, heading) { SplitPoint = startFinishLocation });
            }
        }
    }
    #endregion

    #region Message Handling
    /// <summary>
    /// Message Handling, Process a SplitEditCommandMessage.
    /// </summary>
    /// <param name="message"></param>
    public async void Receive(SplitEditCommandMessage message)
    {
        try
        {
            // Every command needs a reference lap model. Without one the message is ignored and
            // nothing is redrawn.
            var referenceLapModel = _sessionService.GetReferenceLapModelAndViewModel().iLapModel;

            if (referenceLapModel == null)
            {
                return;
            }

            var sessionsModel = IServiceHelper.GetService<ISessionsModel>();
            switch (message.Value)
            {
                case SplitEditCommandMessage.SplitEditCommandType.BeginEdit:
                    // BeginEdit recomputes sectors; in user-defined mode this seeds the edit list
                    // from the current sector ends.
                    _mapViewModel.IsEditingSectors = true;
                    UpdateSectors();
                    break;
                case SplitEditCommandMessage.SplitEditCommandType.AddSplit:
                    // AddSplit places a split at the reference lap's cursor. Without a flagged
                    // reference lap in lap mode, nothing is added.
                    var iMapDataViewModel = GetMapDataViewModel(true);
                    if (iMapDataViewModel is not null)
                    {
                        _mapViewModel.EditedSectorSplits.Add(new MapDataPoint(iMapDataViewModel.Cursor));
                    }
                    break;
                case SplitEditCommandMessage.SplitEditCommandType.RemoveSplit:
                    if (_mapViewModel.EditedSectorSplits.Count > 0)
                    {
                        // RemoveSplit drops the most recently added split.
                        _mapViewModel.EditedSectorSplits.RemoveAt(_mapViewModel.EditedSectorSplits.Count - 1);
                    }
                    break;
                case SplitEditCommandMessage.SplitEditCommandType.ClearSplits:
                    _mapViewModel.EditedSectorSplits = [];
                    break;
                case SplitEditCommandMessage.SplitEditCommandType.Save:
                    IServiceHelper.GetService<IFileService>().ExportSplits();
                    break;
                case SplitEditCommandMessage.SplitEditCommandType.Load:
                    if (message.Parameter is null)
                    {
                        // Without a parameter, the file service's import is started. With
                        // LoadCompleteEventArgs, editing ends and the loaded split points are
                        // published.
                        IServiceHelper.GetService<IFileService>().ImportSplits();
                    }
                    else if (message.Parameter is Melmevo.FileRoutines.SplitFile.LoadCompleteEventArgs loadCompleteEventArgs)
                    {
                        _mapViewModel.EditedSectorSplits = [];
                        _mapViewModel.IsEditingSectors = false;
                        IServiceHelper.Send(SplitPointListMessage.Create(loadCompleteEventArgs.SplitPoints));
                    }
                    break;
                case SplitEditCommandMessage.SplitEditCommandType.Clear:
                    {
                        // Clear empties the splits and confirms the empty set, which switches to
                        // user-defined mode. It then restores the previous generation mode by
                        // message when that mode was not user defined. The nested Receive is async
                        // void and not awaited: it runs until its first await, and then this
                        // handler continues.
                        var referenceMode = _generalSettingsModel.SectorGenerationMode;
                        _mapViewModel.EditedSectorSplits = [];
                        Receive(SplitEditCommandMessage.Create(SplitEditCommandMessage.SplitEditCommandType.Confirm, null, null));
                        if (referenceMode != SectorGenerationMode.UserDefined)
                        {
                            IServiceHelper.Send(SectorGenerationModeMessage.Create(referenceMode));
                        }
                    }
                    break;
                case SplitEditCommandMessage.SplitEditCommandType.Cancel:
                    _mapViewModel.EditedSectorSplits = [];
                    _mapViewModel.IsEditingSectors = false;
                    break;
                case SplitEditCommandMessage.SplitEditCommandType.Confirm:
                    // Confirm ends editing, sorts the splits by elapsed time and renumbers them
                    // from 1 in that order.
                    _mapViewModel.IsEditingSectors = false;
                    //reorder SplitPoints by elapsed time
                    var editedSectorSplits = _mapViewModel.EditedSectorSplits.OrderBy(i => i.ElapsedTime).ToList();
                    for (int i = 0; i < editedSectorSplits.Count; i++)
                    {
                        editedSectorSplits[i] = new MapDataPoint(editedSectorSplits[i]) { SectorNumber = i + 1 };
                    }

                    _mapViewModel.EditedSectorSplits = editedSectorSplits.ToList();

                    // Each split becomes a SplitPoint at its elapsed time on the reference lap.
                    // The start/finish split points are appended, and nulls are dropped by OfType
                    // before the list is published with the mode set to user defined.
                    var sectors = _mapViewModel.EditedSectorSplits.Select(s =>
                    {
                        return GetSplitPoint(_graphViewModel.ElapsedTimeToCursorValue(referenceLapModel, s.ElapsedTime), null);
                    }).ToList();
                    sectors.AddRange(_mapViewModel.StartFinish.Select(x=>x.SplitPoint));
                    _generalSettingsModel.SectorGenerationMode = SectorGenerationMode.UserDefined;
                    //load custom sector splits
                    IServiceHelper.Send(SplitPointListMessage.Create(sectors.OfType<SplitPoint>().ToList()));
                    break;
            }

            // Every command ends with a redraw that zooms and centres, except AddSplit, which
            // keeps the current view. Menus are rebuilt because the edit state may have changed.
            await RedrawMapAsync(message.Value != SplitEditCommandMessage.SplitEditCommandType.AddSplit);
            AddDefaultContextMenus();

            _mapViewModel.UpdateMapContextInfo();
        }
        catch (Exception e)
        {
            RLLogger.GetLogger().LogException(e, false);
        }
    }

    /// <summary>
    /// Message Handling, Process a FlagChangedMessage, which sets up the map.
    /// </summary>
    /// <param name="message"></param>
    public async void Receive(FlagChangedMessage message)
    {
        try
        {

            // Sets the map up for lap display: no tiles, search, elevation or waypoint editing,
            // minimum zoom at 0,0, right-button dragging and box zoom. ApplySettings then picks
            // the configured provider.
            _mapViewModel.MapModel.TrajectoryMode = TrajectoryMode.MapMatching;
            _mapViewModel.MapModel.RouteProvider = RouteProvider.Loaded;
            _mapViewModel.MapModel.CanEditMap = false;
            _mapViewModel.MapModel.Zoom = _mapViewModel.MapModel.MinZoom;
            _mapViewModel.MapModel.CurrentLocation = Geodetic.FromDegrees(0, 0);
            _mapViewModel.MapModel.MapProvider = MapProvider.None;
            _mapViewModel.MapModel.MapMode = MapMode.Off;
            _mapViewModel.MapModel.ElevationProvider = ElevationProvider.None;
            _mapViewModel.MapModel.SearchProvider = SearchProvider.None;
            _mapViewModel.Map.ShowAddWaypointButton = false;
            _mapViewModel.Map.ShowZoomAndCentreMarkers = false;
            _mapViewModel.Map.ShowRoutingModeSelection = false;
            _mapViewModel.Map.ShowMapModeSelection = false;
            _mapViewModel.Map.ShowSearchBox = false;
            _mapViewModel.Map.CanEditWaypoints = false;
            _mapViewModel.Map.DragButton = [MouseButton.Right];
            _mapViewModel.Map.EnableBoxZoom = true;
            AddDefaultContextMenus();
            ApplySettings();

            // Map clicks are routed to LapDataViewModel_PositionSelected.
            _mapViewModel.Map.PositionSelected += LapDataViewModel_PositionSelected;

            // mapLoaded is set before refreshing, so RefreshMapAsync does not defer again. A
            // pending deferred refresh takes precedence over a plain zooming redraw.
            mapLoaded = true;
            if (refreshMapOnLoaded)
            {
                await RefreshMapAsync();
            }
            else
            {
                await RedrawMapAsync(true);
            }
        }
        catch (Exception e)
        {
            RLLogger.GetLogger().LogException(e, false);
        }
        finally
        {
            // The map counts as loaded even if setup throws, so later refresh requests are no
            // longer deferred.
            if (!mapLoaded)
            {
                mapLoaded = true;
            }
        }
    }

    /// <summary>
    /// Message Handling, Process a SyncTokenMessage.
    /// </summary>
    /// <param name="message"></param>
    public async void Receive(SyncTokenMessage message)
    {
        try
        {
            // Sync messages do not move cursors while a video drives them; the context menu is
            // rebuilt either way.
            if (VideoPlaybackSyncedCursorValue == null)
            {
                double? overrideElapsedTime = null;

                var controllingPlayer = IServiceHelper.GetService<IVideoViewModel>()?.ControllingPlayer;
                // When the controlling player's key ends in the |All token and the graph cursor,
                // converted from seconds to milliseconds, lies before the player's start, the map
                // is placed at elapsed time 0. Example: a cursor at 2.5 s is 2500 ms, which is
                // before a player starting at 4000 ms.
                if (controllingPlayer != null && controllingPlayer.Key.EndsWithToken("|All", StringComparison.InvariantCultureIgnoreCase) && _graphViewModel.CursorValue * 1000 < controllingPlayer.StartTimeMilliseconds)
                {
                    overrideElapsedTime = 0;
                }
                // StartNew wraps the task from LoadMapDataAsync in another task, and only the
                // outer one is awaited.
                await Task.Factory.StartNew(() => LoadMapDataAsync(overrideElapsedTime));
            }
            AddDefaultContextMenus();
        }
        catch (Exception e)
        {
            RLLogger.GetLogger().LogException(e, false);
        }
    }

    /// <summary>
    /// Message Handling, Process a StateChangedMessage.
    /// </summary>
    /// <param name="message"></param>
    public void Receive(StateChangedMessage message)
    {
        // Only true marks the map for a zooming refresh; false leaves any pending refresh as it
        // is.
        if (message.Value)
        {
            refreshMapOnLoaded = true;
        }
    }

    /// <summary>
    /// Message Handling, Process a PlayerStateChangedMessage2.
    /// </summary>
    /// <param name="message"></param>
    public void Receive(PlayerStateChangedMessage2 message)
    {
        if (message.Value == PlayerState.Playing)
        {
            // On Playing, the current graph cursor is captured as the sync point for video-driven
            // positioning; in all-laps mode it is multiplied by the reference lap's sample rate.
            // With no matching lap, the previous value stays.
            var lapModel = _sessionService.GetSessionModelAndLapModelMatchingKey(_graphViewModel.ReferenceLapKey).Item2;
            if (lapModel == null)
            {
                return;
            }
            VideoPlaybackSyncedCursorValue = _graphViewModel.CursorValue * (_generalSettingsModel.SessionMode == SessionMode.All ? lapModel.SampleRate : 1);
            return;
        }
        // Any other player state ends video sync. Map clicks, bare signals and sync tokens then
        // move the cursors again.
        VideoPlaybackSyncedCursorValue = null;
    }

    /// <summary>
    /// Message Handling, Process a BareSignalMessage.
    /// </summary>
    /// <param name="message"></param>
    public void Receive(BareSignalMessage message)
    {
        // A bare signal only triggers a cursor update.
        UpdateCursorPositions();
    }
    #endregion

    #region Nested Types

    /// <summary>
    /// A map layer and the overlay tags registered on it.
    /// </summary>
    internal readonly struct MapOverlayData
    {
        /// <summary>
        /// The struct is readonly, but Tags is a reference type. Copies share one dictionary, so
        /// tags added or removed through any field are seen everywhere.
        /// </summary>
        public readonly int LayerIndex;
        public readonly Dictionary<string, Guid> Tags;

        public MapOverlayData(int layerIndex)
        {
            LayerIndex = layerIndex;
            Tags = new Dictionary<string, Guid>();
        }
    }
    #endregion
}
