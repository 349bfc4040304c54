/*
 * Keeps the map view model in step with the laps and session split points being analysed. Adding a
 * lap registers its route, cursor and lap overlays, plus the outline, start/finish, split and pit
 * layers of its session, and then resets the map; removing a lap takes away only the lap's own
 * layers. Graph cursor values are turned into position indexes on a reference lap and then into
 * geodetic map points, and two neighbouring points become a new split point. Sector index ranges
 * come from grouping the reference lap's points by sector. The lap list and drawn lap data live on
 * MapViewModel, and message handlers only run after Initialize has registered them.
 */
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Controls;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.Messaging;
using Melmevo.Core;
using Melmevo.DataSource;
using Melmevo.Geodetics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CircuitToolsV3.Implementations.Services
{
    public partial class MapService : ServiceBase, IMapService, IInitializeService,
        CommunityToolkit.Mvvm.Messaging.IRecipient<Messages.MapRefreshRequestedMessage>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<Messages.LapAddedToMapMessage>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<Messages.LapRemovedFromMapMessage>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<Messages.CursorPositionChangedMessage>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<Messages.SettingsChangedMessage>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<Messages.SectorSelectedMessage>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<Messages.SessionClosedMessage>
    {
        private IGeneralSettingsModel GeneralSettingsModel;
        private ISessionService SessionService;
        private IGraphViewModel GraphViewModel;
        private IMapViewModel MapViewModel;
        private ISessionsModel SessionsModel;
        private ISessionsViewModel SessionsViewModel;
        private readonly RouteVisualState sessionCustomFinishStartLine = new RouteVisualState(0);
        private readonly RouteVisualState sessionStartFinishLine = new RouteVisualState(1);
        private readonly RouteVisualState sessionSplitPointLines = new RouteVisualState(2);
        private readonly RouteVisualState sessionPitEntry = new RouteVisualState(3);
        private readonly RouteVisualState sessionPitExit = new RouteVisualState(4);
        private readonly RouteVisualState lapRouteSamples = new RouteVisualState(5);
        private readonly RouteVisualState lapCursors = new RouteVisualState(6);
        private DateTime _lastMapCursorUpdateAt = DateTime.MinValue;
        private double? _pendingMapCursorOverride;
        private int _mapCursorGen = 0;

        private readonly RouteVisualState cornerMarkers = new RouteVisualState(7);
        private const int CircuitNoteLayerIndex = 8;
        /// <summary>
        /// Note markers keyed by string; ClearMap empties this so markers are built afresh after a
        /// reset rather than reused from a previous map.
        /// </summary>
        private readonly Dictionary<string, MarkerModel> circuitNoteMarkersByKey = new();
        private readonly Dictionary<int, MapCornerLabel> cornerLabelsByIndex = new();
        private const string CornerLabelLeaderStrokeKey = "CornerLabelLeaderStroke";
        private const string CornerLabelLeaderStrokeOverMapKey = "CornerLabelLeaderStrokeOverMap";
        private readonly RouteVisualState trackOutline = new RouteVisualState(0);
        private readonly RouteVisualState lapSectors = new RouteVisualState(1);
        private readonly RouteVisualState lap = new RouteVisualState(2);
        private readonly RouteVisualState lapCorners = new RouteVisualState(3);

        private static Brush Br(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        private static ImageSource Img(string name)
        {
            var img = new BitmapImage(new Uri($"pack://application:,,,/Images/Medium/{name}.png"));
            img.Freeze();
            return img;
        }

        private static bool IsMapCornerSelectable(Enums.CornerInsightSeverity severity) =>
            severity == Enums.CornerInsightSeverity.Red;

        private bool mapLoaded;
        private bool refreshMapOnLoaded;

        private double? videoPlaybackSyncedCursorValueBackingField;
        private double? VideoPlaybackSyncedCursorValue
        {
            get => videoPlaybackSyncedCursorValueBackingField;
            set => SetProperty(ref videoPlaybackSyncedCursorValueBackingField, value);
        }

        /// <summary>
        /// Only stores the injected services and view models; no messages are received until
        /// Initialize runs.
        /// </summary>
        public MapService(IGeneralSettingsModel iGeneralSettingsModel, ISessionService iSessionService, IGraphViewModel iGraphViewModel, IMapViewModel iMapViewModel, ISessionsModel iSessionsModel, ISessionsViewModel iSessionsViewModel)
        {
            GeneralSettingsModel = iGeneralSettingsModel;
            SessionService = iSessionService;
            GraphViewModel = iGraphViewModel;
            MapViewModel = iMapViewModel;
            SessionsModel = iSessionsModel;
            SessionsViewModel = iSessionsViewModel;
        }

        public void Initialize()
        {
            // RegisterAll subscribes this instance for every IRecipient<T> it implements, so the
            // seven Receive handlers become active only from this call on.
            Messenger.RegisterAll(this);
        }

        public void ClearMap(bool fullReset = true)
        {
            // The map and the drawn lap data are always cleared; LapModels is cleared only on a
            // full reset, so with fullReset false the laps stay listed while their drawn data is
            // emptied.
            MapViewModel.Map.ResetMap();
            MapViewModel.LapData.Clear();
            if (fullReset)
            {
                MapViewModel.LapModels.Clear();
            }
            circuitNoteMarkersByKey.Clear();
            // Refresh runs last so the map redraws from the emptied collections.
            MapViewModel.MapModel.Refresh();
        }

        public void AddLapToMap(ILapModel iLapModel, ILapViewModel iLapViewModel)
        {
            // Removing by key first means adding a lap that is already shown replaces it instead
            // of adding a second LapModels entry and duplicate overlays.
            RemoveLapFromMap(iLapModel.Key);

            ValueTuple<ILapModel, ILapViewModel> valueTuple = (iLapModel, iLapViewModel);
            MapViewModel.LapModels.Add(valueTuple);
            AddRouteOverlay(iLapModel.Key, lapRouteSamples, CreateLapRouteSamplesStyle);
            AddRouteOverlay(iLapModel.Key, lapCursors, CreateLapCursorsStyle);
            AddRouteOverlay(iLapModel.Key, lap, "LapRouteOverlayPathStyle");
            (ISessionModel? iSessionModel, ILapModel? iLapModel2) = SessionService.GetSessionModelAndLapModelMatchingKey(iLapModel.Key);
            // Session layers are added only when the lap key resolves to a session; a lap with no
            // session gets its own overlays and no outline, start/finish, split or pit layers.
            if (iSessionModel != null)
            {
                AddRouteOverlay(iSessionModel.Key, trackOutline, "TrackOutlineRouteOverlayPathStyle");
                AddRouteOverlay(iSessionModel.Key, sessionCustomFinishStartLine, CreateCustomFinishStartLineStyle);
                AddRouteOverlay(iSessionModel.Key, sessionStartFinishLine, CreateStartFinishLineStyle);
                AddRouteOverlay(iSessionModel.Key, sessionSplitPointLines, CreateSplitPointLinesStyle);
                AddRouteOverlay(iSessionModel.Key, sessionPitEntry, CreatePitEntryStyle);
                AddRouteOverlay(iSessionModel.Key, sessionPitExit, CreatePitExitStyle);
            }
            // Header names are updated only after all overlays for this lap are in place, and the
            // map is reset afterwards.
            UpdateLapOverlayRouteHeaderNames();
            MapViewModel.Map.ResetMap();
        }

        public void ApplySettings()
        {
            MapViewModel.SectorHighlighting = GeneralSettingsModel.SectorHighlighting;
            MapViewModel.SectorColourPalette = GeneralSettingsModel.SectorColourPalette;

            // The app's provider enum is matched to the map library's enum by name; if the name
            // has no match, neither provider property changes, while the sector and centring
            // settings are still applied.
            if (Enum.TryParse(GeneralSettingsModel.MapProvider.ToString(), out Melmevo.MapsLibrary.Model.MapProvider mapProvider))
            {
                MapViewModel.MapProvider = GeneralSettingsModel.MapProvider;
                MapViewModel.MapModel.MapProvider = mapProvider;
            }

            MapViewModel.CenterOnVehicle = GeneralSettingsModel.CentreOnVehicle;
        }

        public void RemoveLapFromMap(string key)
        {
            // Only the lap's own layers are removed; the session layers added with the lap stay on
            // the map.
            RemoveRouteOverlay(key, lapCursors);
            RemoveRouteOverlay(key, lapRouteSamples);
            RemoveLapOverlay(key, lap);
            // Every LapModels entry with this key is removed; a key that is not listed removes
            // nothing.
            MapViewModel.LapModels.RemoveAll((ValueTuple<ILapModel, ILapViewModel> x) => x.Item1.Key == key);
            MapViewModel.Map.ResetMap();
        }

        public void SelectSector(int sectorNumber)
        {
            // Sector ranges are recomputed from the current reference lap data.
            UpdateSectors();
        }

        public MapDataPoint? GetLocation(int positionIndex)
        {
            // The reference lap is resolved to its lap model and then to its drawn data; if it is
            // not in LapModels, the default tuple gives a null key and the LapData lookup matches
            // only an entry whose key is null.
            IMapDataViewModel? referenceLap = GetF1PositionBestMap(false, false);
            ILapModel? iLapModel = MapViewModel.LapModels.FirstOrDefault(x => x.Item1.Key == referenceLap?.Key).Item1;
            IMapDataViewModel? mapDataViewModelForLap = MapViewModel.LapData.FirstOrDefault(x => x.Key == iLapModel?.Key);
            
            if (mapDataViewModelForLap == null || mapDataViewModelForLap.DataPoints.Count == 0)
            {
                return null;
            }
            // Out-of-range indexes snap to the ends: with 500 points, -1 reads point 0 and 600
            // reads point 499.
            positionIndex = Math.Clamp(positionIndex, 0, mapDataViewModelForLap.DataPoints.Count - 1);
            
            return mapDataViewModelForLap.DataPoints[positionIndex];
        }

        public MapDataPoint? GetLocation(SplitPoint splitPoint)
        {
            if (splitPoint == null)
            {
                return null;
            }
            
            // Latitude and longitude minutes are converted to radians at zero height; the Minus10
            // pair is the companion point from which the direction is taken.
            var geo1 = new Geodetic(Maths.MinutesToRadians((double)splitPoint.LatitudeMinutes), Maths.MinutesToRadians((double)splitPoint.LongitudeMinutes), 0);
            var geo2 = new Geodetic(Maths.MinutesToRadians((double)splitPoint.LatitudeMinutesMinus10), Maths.MinutesToRadians((double)splitPoint.LongitudeMinutesMinus10), 0);
            // The bearing from the split point towards its Minus10 companion sets the orientation
            // of the drawn line.
            double bearingRadians = GetBearing(geo1, geo2);
            
            return new MapDataPoint(geo1, bearingRadians);
        }

        public SplitPoint? GetSplitPoint(double cursorValue, SplitType? splitType = default(SplitType?), string? splitName = null)
        {
            // The cursor is mapped to an index on SessionService's reference lap, while
            // GetLocation reads the points from the lap chosen by GetF1PositionBestMap.
            ILapModel? referenceLapModel = SessionService.GetReferenceLapModelAndViewModel().Item1;
            if (referenceLapModel == null)
            {
                return null;
            }
            
            int positionIndex = GraphViewModel.CursorValueToPosition(referenceLapModel, cursorValue, default(GraphMode?));
            // The point at the cursor and the one before it define the split's position and
            // direction; at index 0 the previous index clamps to 0 too, so both points are the
            // same.
            var num = GetLocation(positionIndex);
            var num2 = GetLocation(positionIndex - 1);
            
            if (num.HasValue && num2.HasValue)
            {
                // Always built as a StartFinish split named "Unnamed"; the optional arguments
                // overwrite the type and name only when they are supplied.
                var splitPoint = SplitPoint.GetEcefSplitPoint((LatitudeMinutes)Maths.RadiansToMinutes(num.Value.Location.Latitude), (LongitudeMinutes)Maths.RadiansToMinutes(num.Value.Location.Longitude), (LatitudeMinutes)Maths.RadiansToMinutes(num2.Value.Location.Latitude), (LongitudeMinutes)Maths.RadiansToMinutes(num2.Value.Location.Longitude), 25, SplitType.StartFinish, "Unnamed");
                
                if (splitType.HasValue)
                    splitPoint.Type = splitType.Value;
                
                if (splitName != null)
                    splitPoint.Name = splitName;
                
                return splitPoint;
            }
            
            return null;
        }

        public void ZoomAndCenter(bool full = false)
        {
            // A full zoom fits all markers through the map's command; otherwise only the part of
            // the laps visible on the graph is fitted.
            if (full)
            {
                if (MapViewModel.Map.ZoomAndCenterMarkersCommand.CanExecute(null))
                    MapViewModel.Map.ZoomAndCenterMarkersCommand.Execute(null);
            }
            else
            {
                IMapDataViewModel? referenceLap = GetF1PositionBestMap(false, false);
                (ILapModel iLapModel, ILapViewModel iLapViewModel) valueTuple = MapViewModel.LapModels.FirstOrDefault(x => x.Item1.Key == referenceLap?.Key);
                // Without a reference lap in LapModels or an X axis, nothing is zoomed.
                if (valueTuple.iLapModel != null && GraphViewModel.XAxis != null)
                {
                    // The visible axis range is converted to elapsed times on the reference lap.
                    // For example, if the range maps to 30 s through 45 s, every lap in LapData
                    // contributes the points whose ElapsedTime lies from 30 to 45 inclusive.
                    double minElapsedTime = GraphViewModel.CursorValueToElapsedTime(valueTuple.iLapModel, GraphViewModel.XAxis!.ActualRange.Min, default(GraphMode?));
                    double maxElapsedTime = GraphViewModel.CursorValueToElapsedTime(valueTuple.iLapModel, GraphViewModel.XAxis!.ActualRange.Max, default(GraphMode?));
                    IEnumerable<MapDataPoint> points = MapViewModel.LapData.SelectMany((IMapDataViewModel mapDataPoint) => from id in mapDataPoint.DataPoints
                        where id.ElapsedTime >= minElapsedTime && id.ElapsedTime <= maxElapsedTime
                        select id);
                    
                    MapViewModel.Map.ZoomAndCenter(points.Select(item => item.Location), 20);
                }
            }
        }

        private void UpdateSplitPoints()
        {
            // Cleared first, so when no split points are found the map is left with none rather
            // than stale ones.
            MapViewModel.StartFinish.Clear();
            List<SplitPoint> list = new List<SplitPoint>();
            // The session's own start/finish, with its optional separate finish, takes precedence.
            // Otherwise the first circuit start/finish and the first circuit split are used; if
            // only a circuit split exists, it is drawn alone.
            if (SessionsModel.StartFinish != null)
            {
                list = [SessionsModel.StartFinish];
                if (SessionsModel.Finish != null)
                {
                    list.Add(SessionsModel.Finish);
                }
            }
            else
            {
                SplitPoint? splitPoint = SessionsModel.Splits.Find((SplitPoint f) => f.Type == SplitType.CircuitStartFinish);
                SplitPoint? item = SessionsModel.Splits.Find((SplitPoint f) => f.Type == SplitType.CircuitSplit);
                if (splitPoint != null)
                {
                    list = [splitPoint];
                }
                if (item != null)
                {
                    list.Add(item);
                }
            }
            if (list.Count <= 0)
            {
                return;
            }
            foreach (SplitPoint item2 in list)
            {
                var geo1 = new Geodetic(Maths.MinutesToRadians(item2.LatitudeMinutes.ToDouble(null)), Maths.MinutesToRadians(item2.LongitudeMinutes.ToDouble(null)), 0);
                var geo2 = new Geodetic(Maths.MinutesToRadians(item2.LatitudeMinutesMinus10.ToDouble(null)), Maths.MinutesToRadians(item2.LongitudeMinutesMinus10.ToDouble(null)), 0);
                double bearingRadians = GetBearing(geo1, geo2);

                // Each marker keeps its source SplitPoint together with the position and bearing
                // used to draw it.
                MapViewModel.StartFinish.Add(new MapDataPoint(geo1, bearingRadians)
                {
                    SplitPoint = item2
                });
            }
        }

        private void UpdateSectors()
        {
            // When there is no reference lap data, SectorIndexes keeps its previous value.
            IMapDataViewModel? f1PositionBestMap = GetF1PositionBestMap(false, true);
            if (f1PositionBestMap == null)
            {
                return;
            }

            // Point indexes are grouped by sector number. For example, sectors 1,1,1,2,2,3 give 1
            // → (0,2), 2 → (3,4) and 3 → (5,5); keys are unique because they come from the
            // grouping.
            List<IGrouping<int, (MapDataPoint dp, int index)>> list = (from tuple in f1PositionBestMap.DataPoints.Select((MapDataPoint dp, int index) => (dp: dp, index: index))
                group tuple by tuple.dp.Sector).ToList();
            MapViewModel.SectorIndexes = list.ToDictionary((IGrouping<int, (MapDataPoint dp, int index)> pair) => pair.Key, (IGrouping<int, (MapDataPoint dp, int index)> pair) => (FirstSectorIndex: pair.Min(x => x.index), LastSectorIndex: pair.Max(x => x.index)));
            // Edited split markers are rebuilt only in user-defined sector mode; in other modes
            // the existing EditedSectorSplits are left as they are.
            if (GeneralSettingsModel.SectorGenerationMode != SectorGenerationMode.UserDefined)
                return;

            MapViewModel.EditedSectorSplits.Clear();
            foreach (KeyValuePair<int, (int FirstSectorIndex, int LastSectorIndex)> keyValuePair in MapViewModel.SectorIndexes)
            {
                var tuple = keyValuePair.Value;
                int lastSectorIndex = tuple.LastSectorIndex;
                // A marker is added at each sector's last point, except for a sector ending on the
                // lap's final point. In the example above, markers go at 2 and 4, while sector 3
                // ends at index 5 = Count - 1 and is skipped.
                if (lastSectorIndex < f1PositionBestMap.DataPoints.Count - 1)
                {
                    MapViewModel.EditedSectorSplits.Add(new MapDataPoint(f1PositionBestMap.DataPoints[lastSectorIndex]));
                }
            }
        }

        private void UpdatePitPositions()
        {
            // With no selected session, both pit markers are cleared. Otherwise a null pit
            // entrance or exit gives a null marker through GetLocation.
            if (SessionService.GetSelectedSession() == null)
            {
                MapViewModel.PitEntry = null;
                MapViewModel.PitExit = null;
                return;
            }
            MapViewModel.PitEntry = GetLocation(SessionsModel.PitEntrance);
            MapViewModel.PitExit = GetLocation(SessionsModel.PitExit);
        }

        private void UpdateReferenceLapFlags()
        {
            List<ILapViewModel> list = new List<ILapViewModel>();
            // In Current mode the lap view models are requested by message; if nobody responds,
            // the list stays empty and every lap's flag below becomes false.
            if (GeneralSettingsModel.SessionMode == Enums.SessionMode.Current)
            {
                Messages.CurrentLapViewModelsRequestMessage message = Messages.CurrentLapViewModelsRequestMessage.Create();
                Messenger.Send(message);
                if (message.HasReceivedResponse)
                {
                    list = message.Response;
                }
            }
            else
            {
                list = SessionsViewModel.SessionViewModels.Select((ISessionViewModel s) => s.LapViewModel).ToList();
            }
            // Ordinal keys; null view models and null keys are skipped, and a later view model
            // with the same key replaces an earlier one.
            var lapViewModelsByKey = new Dictionary<string, ILapViewModel>(StringComparer.Ordinal);
            foreach (var viewModel in list)
            {
                if (viewModel?.Key is { } key)
                {
                    lapViewModelsByKey[key] = viewModel;
                }
            }
            foreach (IMapDataViewModel item in MapViewModel.LapData.ToList())
            {
                // A lap is flagged only when a view model with its key exists and is marked as
                // reference; laps without a match are set to false.
                item.IsReferenceLap = lapViewModelsByKey.TryGetValue(item.Key, out ILapViewModel viewModel) && viewModel.IsReferenceLap;
            }
        }
    }
}
