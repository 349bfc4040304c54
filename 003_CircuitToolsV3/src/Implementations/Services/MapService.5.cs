/*
 * Keeps the map's overlays in step with session, lap and cursor state. The service receives map
 * messages and redraws overlays through the map view model. The overlay sets hold a Tags
 * dictionary that maps a session, lap or sector key to the Guid of an overlay on the map. Small
 * scope objects carry the values their predicates and callbacks need. A full refresh draws, for
 * the first session only, the outline, start/finish, pit and split markers, then sector routes,
 * corners and selections, then every lap, with the reference lap last. Cursor scopes move or hide
 * lap markers on the UI thread, and corner-label scopes build draggable labels with insight blobs
 * and save their offsets.
 */
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Constants;
using CircuitToolsV3.Implementations.Controls;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Implementations.Utilities;
using CircuitToolsV3.Interfaces.Enums;
using CircuitToolsV3.Interfaces.Services;
using CommunityToolkit.Mvvm.Messaging;
using Melmevo.Core;
using Melmevo.Geodetics;
using Melmevo.Maths;
using Melmevo.MapsLibrary.Win.ViewModels;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.ViewModels;
using Melmevo.Core.Conversion;
using Melmevo.MapsLibrary.Model;
using Melmevo.WPF.Controls.Generic;
using Melmevo.WPF.Controls.MarkerMap;
using Melmevo.WPF.Utilities;
using CircuitToolsV3.Implementations.Structures;
using CircuitToolsV3.Interfaces.Classes;
using Melmevo.MapsLibrary.Win.Controls;
using CircuitToolsV3.Implementations.Interfaces;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace CircuitToolsV3.Implementations.Services;

public partial class MapService : ServiceBase, IMapService, IInitializeService, IRecipient<MapDataUpdated>, IRecipient<MapSessionUpdated>, IRecipient<MapOptionsReceived>, IRecipient<MapOptionUpdated>, IRecipient<MapCursorUpdated>, IRecipient<MapTrackLayoutUpdated>, IRecipient<MapLapCursorVisibility>
{
    private sealed partial class MapRefreshScope
    {
        internal void RefreshOverlays()
        {
            // The sessions model is fetched on every refresh. With no sessions the method returns
            // at once, so no overlay is touched and no zoom happens, not even for corners,
            // selections or laps.
            CircuitToolsV3.Interfaces.Models.ISessionsModel service = CircuitToolsV3.Interfaces.Classes.IServiceHelper.GetService<CircuitToolsV3.Interfaces.Models.ISessionsModel>();

            if (service.SessionModels.Count == 0)
            {
                return;
            }

            // Only the first session is used, and its Key picks the overlay from every
            // session-level tag dictionary below.
            CircuitToolsV3.Interfaces.Models.ISessionModel value = service.SessionModels[0];

            if (value != null)
            {
                // The outline is drawn when the option asks for it, and always on the OpenStreet
                // provider. Otherwise the existing outline overlay is left as it is.
                if (wj.mapOptions.AlwaysShowTrackOutline || wj.mapViewModel.MapProvider == CircuitToolsV3.Interfaces.Enums.MapProvider.OpenStreet)
                {
                    List<Point> list = new();

                    // User-defined layout samples take precedence over the current circuit's
                    // outline samples.
                    if (service.UserDefinedCircuitLayoutSamples != null)
                    {
                        list = service.UserDefinedCircuitLayoutSamples;
                    }
                    else
                    {
                        CircuitToolsV3.Interfaces.Models.ICircuitModel currentCircuit = service.CurrentCircuit;

                        if (currentCircuit != null)
                        {
                            list = currentCircuit.OutlineSamples;
                        }
                    }

                    // A null or empty sample list leaves the outline overlay unchanged.
                    if (list != null && list.Count > 0)
                    {
                        string resourceKey = wj.mapViewModel.MapProvider == CircuitToolsV3.Interfaces.Enums.MapProvider.OpenStreet ? "TrackOutlineRouteOverlayPathStyle" : "TrackOutlineOverMapRouteOverlayPathStyle";

                        // This call runs before the Tags indexer below, which would throw
                        // KeyNotFoundException if the session key were absent.
                        wj.EnsureRouteOverlay(value.Key, wj.trackOutline, resourceKey);

                        List<Geodetic> list2 = new();

                        foreach (Point item in list)
                        {
                            // Samples hold angles in minutes, with Y carrying latitude of the
                            // opposite sign. For example, Y = -3000 gives +3000 minutes, which is
                            // 50 degrees or about 0.873 radians. X maps straight to longitude, and
                            // altitude is fixed at zero.
                            double latitude = ((double)item.Y * -1.0).MinutesToRadians();
                            double longitude = ((double)item.X).MinutesToRadians();

                            list2.Add(new Geodetic(latitude, longitude, 0.0));
                        }

                        wj.mapViewModel.Map.UpdateRouteOverlay(wj.trackOutline.Tags[value.Key], list2);
                    }
                }

                // The custom start/finish line is shown only when there are at least two
                // StartFinish points, and it takes the first of them. With a single point, only
                // the standard line below shows it.
                if (wj.sessionCustomFinishStartLine.Tags.ContainsKey(value.Key) && wj.mapViewModel.StartFinish.Count > 1)
                {
                    wj.mapViewModel.Map.UpdateMarkersOverlay(wj.sessionCustomFinishStartLine.Tags[value.Key], wj.mapViewModel.StartFinish.Take(1).Select((point) => new MarkerOverlayPosition(point.Location, point.Heading)));
                }

                if (wj.sessionStartFinishLine.Tags.ContainsKey(value.Key))
                {
                    // The standard line takes the last StartFinish point. With an empty list an
                    // empty sequence is passed.
                    wj.mapViewModel.Map.UpdateMarkersOverlay(wj.sessionStartFinishLine.Tags[value.Key], wj.mapViewModel.StartFinish.TakeLast(1).Select((point) => new MarkerOverlayPosition(point.Location, point.Heading)));
                }

                if (wj.sessionPitEntry.Tags.ContainsKey(value.Key))
                {
                    // When no pit entry is set, null is passed as the position. The pit exit below
                    // follows the same rule.
                    wj.mapViewModel.Map.UpdateMarkerOverlay(wj.sessionPitEntry.Tags[value.Key], wj.mapViewModel.PitEntry.HasValue ? new MarkerOverlayPosition(wj.mapViewModel.PitEntry.Value.Location, wj.mapViewModel.PitEntry.Value.Heading) : null);
                }

                if (wj.sessionPitExit.Tags.ContainsKey(value.Key))
                {
                    wj.mapViewModel.Map.UpdateMarkerOverlay(wj.sessionPitExit.Tags[value.Key], wj.mapViewModel.PitExit.HasValue ? new MarkerOverlayPosition(wj.mapViewModel.PitExit.Value.Location, wj.mapViewModel.PitExit.Value.Heading) : null);
                }

                if (referenceLapViewModel != null)
                {
                    List<MapDataPoint> list3 = new();

                    if (wj.mapViewModel.IsEditingSectors)
                    {
                        // ConvertAll with an identity lambda gives a new list, so the edited
                        // splits list itself is not the one handed on.
                        list3 = wj.mapViewModel.EditedSectorSplits.ConvertAll((point) => point);
                    }
                    else
                    {
                        // Every sector except the first adds the reference-lap point just before
                        // its start index. For example, sectors 1:(0,120), 2:(121,250) and
                        // 3:(251,400) give markers at points 120 and 250. Which entry counts as
                        // first depends on the dictionary's enumeration order.
                        foreach (KeyValuePair<int, (int, int)> sectorIndex in wj.mapViewModel.SectorIndexes)
                        {
                            if (sectorIndex.Key != wj.mapViewModel.SectorIndexes.First().Key)
                            {
                                // Math.Max stops a start index of 0 from reading index -1.
                                int index3 = Math.Max(0, sectorIndex.Value.Item1 - 1);

                                list3.Add(referenceLapViewModel.DataPoints[index3]);
                            }
                        }
                    }

                    if (wj.sessionSplitPointLines.Tags.ContainsKey(value.Key))
                    {
                        wj.mapViewModel.Map.UpdateMarkersOverlay(wj.sessionSplitPointLines.Tags[value.Key], list3.Select((point) => new MarkerOverlayPosition(point.Location, point.Heading)));
                    }
                }
            }

            if (referenceLapViewModel != null)
            {
                if (wj.mapViewModel.IsEditingSectors)
                {
                    // While sectors are being edited, each sector's route overlay that already
                    // exists is emptied. No new overlay is created.
                    foreach (KeyValuePair<int, (int, int)> sectorIndex2 in wj.mapViewModel.SectorIndexes)
                    {
                        string text = sectorIndex2.Key.ToString();

                        if (wj.lapSectors.Tags.ContainsKey(text))
                        {
                            wj.mapViewModel.Map.UpdateRouteOverlay(wj.lapSectors.Tags[text], Array.Empty<Geodetic>());
                        }
                    }
                }
                else
                {
                    foreach (KeyValuePair<int, (int, int)> sectorIndex3 in wj.mapViewModel.SectorIndexes)
                    {
                        string key = sectorIndex3.Key.ToString();

                        wj.EnsureRouteOverlay(key, wj.lapSectors, "LapSectorOverlayPathStyle");

                        if (wj.mapOptions.SectorHighlighting)
                        {
                            // Sector keys start at 1, so sector 1 uses colour index 0. A key past
                            // the end of the colour list gives default(Color).
                            Color color = wj.colourOptions.SectorColours.ElementAtOrDefault(sectorIndex3.Key - 1);
                            // The start goes back one point so that each segment joins the one
                            // before it. The end is exclusive and clamped to the point count. For
                            // example, (121,250) with 400 points draws points 120 to 249.
                            int index2 = Math.Max(0, sectorIndex3.Value.Item1 - 1);
                            int index4 = Math.Min(sectorIndex3.Value.Item2, referenceLapViewModel.DataPoints.Count);

                            wj.mapViewModel.Map.UpdateRouteOverlay(wj.lapSectors.Tags[key], referenceLapViewModel.DataPoints.Take(new Range(index2, index4)).Select((point) => point.Location), color);
                        }
                        else
                        {
                            // With highlighting off, the sector overlays are kept but emptied.
                            wj.mapViewModel.Map.UpdateRouteOverlay(wj.lapSectors.Tags[key], Array.Empty<Geodetic>());
                        }
                    }
                }
            }

            wj.UpdateCornerOverlays();
            wj.UpdateSelectionOverlays();

            CircuitToolsV3.Interfaces.ViewModels.IMapDataViewModel reference = null;

            // The reference lap is held back so that its overlays are updated after every other
            // lap's.
            foreach (CircuitToolsV3.Interfaces.ViewModels.IMapDataViewModel lapDatum in wj.mapViewModel.LapData)
            {
                if (lapDatum.IsReferenceLap)
                {
                    reference = lapDatum;
                }
                else
                {
                    UpdateLapOverlays(lapDatum);
                }
            }

            if (reference != null)
            {
                UpdateLapOverlays(reference);
            }

            // The zoomAndCentre flag set on this scope decides whether the view is refitted after
            // redrawing.
            if (zoomAndCentre)
            {
                wj.ZoomAndCenter(true);
            }
        }

        /// <summary>
        /// Redraws one lap's cursor marker and full route in the lap's colour. Both a cursor tag
        /// and a route tag must exist for the lap's key, otherwise nothing is drawn.
        /// </summary>
        internal void UpdateLapOverlays(CircuitToolsV3.Interfaces.ViewModels.IMapDataViewModel lapDataViewModel)
        {
            if (!wj.lapCursors.Tags.ContainsKey(lapDataViewModel.Key) || !wj.lap.Tags.ContainsKey(lapDataViewModel.Key))
            {
                return;
            }

            wj.mapViewModel.Map.UpdateMarkerOverlay(wj.lapCursors.Tags[lapDataViewModel.Key], new MarkerOverlayPosition(lapDataViewModel.Cursor.Location, lapDataViewModel.Cursor.Heading), lapDataViewModel.Color);

            wj.mapViewModel.Map.UpdateRouteOverlay(wj.lap.Tags[lapDataViewModel.Key], lapDataViewModel.DataPoints.Select((point) => point.Location), lapDataViewModel.Color);
        }
    }

    /// <summary>
    /// Carries the target time for a deferred cursor move. The decimal seconds are narrowed to
    /// double, and true is passed as the second argument of MoveCursorsToTimeAsync.
    /// </summary>
    private sealed class CursorTimeScope
    {
        public MapService service;

        public decimal elapsedTimeInSeconds;

        internal async Task UpdateCursorAsync()
        {
            await service.MoveCursorsToTimeAsync((double)elapsedTimeInSeconds, true);
        }
    }

    /// <summary>
    /// Predicates that match laps by Key. When referenceLap is null, IsReferenceLapPair compares
    /// against null, so no pair with a non-null key matches. IsLapModel has no such guard and needs
    /// iLapModel set.
    /// </summary>
    private sealed class ReferenceLapMatchScope
    {
        public CircuitToolsV3.Interfaces.ViewModels.IMapDataViewModel referenceLap;

        public CircuitToolsV3.Interfaces.Models.ILapModel iLapModel;

        internal bool IsReferenceLapPair(ValueTuple<ILapModel, ILapViewModel> x)
        {
            return x.Item1.Key == referenceLap?.Key;
        }

        internal bool IsLapModel(IMapDataViewModel x)
        {
            return x.Key == iLapModel.Key;
        }
    }

    private sealed class ReferenceLapKeyScope
    {
        public CircuitToolsV3.Interfaces.ViewModels.IMapDataViewModel referenceLap;

        internal bool IsReferenceLapPair(ValueTuple<ILapModel, ILapViewModel> x)
        {
            return x.Item1.Key == referenceLap?.Key;
        }
    }

    private sealed class ElapsedTimeRangeScope
    {
        public double minElapsedTime;

        public double maxElapsedTime;

        /// <summary>
        /// Where is lazy, so the bounds are read when the result is enumerated, not when this
        /// method is called.
        /// </summary>
        internal IEnumerable<MapDataPoint> GetPointsInRange(CircuitToolsV3.Interfaces.ViewModels.IMapDataViewModel x)
        {
            return x.DataPoints.Where(IsInRange);
        }

        internal bool IsInRange(MapDataPoint y)
        {
            // Both bounds are inclusive. With a range of 10 to 20, points at exactly 10.0 and 20.0
            // are kept.
            return y.ElapsedTime >= minElapsedTime && y.ElapsedTime <= maxElapsedTime;
        }
    }

    private sealed class LapCursorsScope
    {
        public MapService service;

        public bool centreOnVehicle;

        public CircuitToolsV3.Interfaces.ViewModels.IMapDataViewModel referenceLapViewModel;

        public List<CircuitToolsV3.Interfaces.ViewModels.IMapDataViewModel> mapDataViewModels;

        internal bool IsReferenceLap(ILapModel x)
        {
            return x.Key == referenceLapViewModel?.Key;
        }

        /// <summary>
        /// For each lap that has a cursor overlay, null is passed as the marker position. Laps
        /// without a cursor tag are skipped.
        /// </summary>
        internal void HideLapCursors()
        {
            foreach (CircuitToolsV3.Interfaces.ViewModels.IMapDataViewModel mapDataViewModel in mapDataViewModels)
            {
                if (service.lapCursors.Tags.TryGetValue(mapDataViewModel.Key, out Guid value))
                {
                    service.mapViewModel.Map.UpdateMarkerOverlay(value, null);
                }
            }
        }

        internal void UpdateLapCursors()
        {
            IMapDataViewModel referenceViewModel = null;

            List<IMapDataViewModel> otherLaps = new List<IMapDataViewModel>();

            // Walks the cursor tags rather than the laps, so only laps that have a cursor overlay
            // take part. A tag with no matching view model is ignored.
            foreach (var lapCursorTag in service.lapCursors.Tags)
            {
                IMapDataViewModel? lapViewModel = mapDataViewModels.FirstOrDefault(x => x.Key == lapCursorTag.Key);
                if (lapViewModel != null)
                {
                    // The first lap that matches the reference key, or is flagged as the
                    // reference, becomes the reference. Any later match is treated as an ordinary
                    // lap.
                    if (referenceViewModel == null && (lapViewModel.Key == referenceLapViewModel?.Key || lapViewModel.IsReferenceLap))
                    {
                        referenceViewModel = lapViewModel;
                    }
                    else
                    {
                        otherLaps.Add(lapViewModel);
                    }
                }
            }

            if (referenceViewModel != null)
            {
                // Adding the reference at the end makes its marker the last one updated.
                otherLaps.Add(referenceViewModel);
            }

            foreach (CircuitToolsV3.Interfaces.ViewModels.IMapDataViewModel otherLap in otherLaps)
            {
                if (service.lapCursors.Tags.TryGetValue(otherLap.Key, out Guid value))
                {
                    service.mapViewModel.Map.UpdateMarkerOverlay(value, new MarkerOverlayPosition(otherLap.Cursor.Location, otherLap.Cursor.Heading), otherLap.Color);
                }
            }

            if (centreOnVehicle)
            {
                // Centring happens when a video-synced cursor value exists or no sector is
                // selected. referenceViewModel may still be null here if no lap qualified.
                if (service.VideoPlaybackSyncedCursorValue.HasValue || !service.mapViewModel.SelectedSector.HasValue)
                {
                    service.CentreOnLap(referenceViewModel);
                }
            }
        }

        internal async Task UpdateLapCursorsAsync()
        {
            // The update is marshalled to the application dispatcher, so overlay changes run on
            // the UI thread. Without a current Application nothing is updated.
            Dispatcher? dispatcher = Application.Current?.Dispatcher;

            if (dispatcher != null)
            {
                await dispatcher.InvokeAsync(UpdateLapCursors);
            }
        }
    }

    private sealed class LapKeyScope
    {
        public IMapDataViewModel lap;

        internal bool IsLap(ILapModel x)
        {
            // Dereferences lap without a null check, so lap must be set before this predicate is
            // used.
            return x.Key == lap.Key;
        }
    }

    private sealed class LapCursorTagScope
    {
        public KeyValuePair<string, Guid> lapCursorTag;

        internal bool IsLapForTag(IMapDataViewModel x)
        {
            return x.Key == lapCursorTag.Key;
        }
    }

    private sealed class ReferenceLapGuidScope
    {
        public Guid referenceLapGuid;

        /// <summary>
        /// Picks the dictionary entry whose Guid key equals referenceLapGuid. The tuple value is
        /// not inspected.
        /// </summary>
        internal bool IsReferenceLapGuid(KeyValuePair<Guid, ValueTuple<int, Geodetic, double>> x)
        {
            return x.Key == referenceLapGuid;
        }
    }

    private sealed class ReferenceLapViewModelScope
    {
        public ILapViewModel referenceLapViewModel;

        internal bool IsReferenceLap(ILapModel x)
        {
            return x.Key == referenceLapViewModel?.Key;
        }
    }

    private sealed class CornerLabelFactoryScope
    {
        public string cornerName;

        public SolidColorBrush labelColour;

        public double ox;

        public double oy;

        public int index;

        public MapService service;

        /// <summary>
        /// Builds the corner label from the captured name, colour, offsets and index. The font size
        /// is read from the main view model when the label is created.
        /// </summary>
        internal object CreateCornerLabel()
        {

            MapCornerLabel label = new MapCornerLabel(cornerName)
            {
                Color = labelColour,
                OffsetX = ox,
                OffsetY = oy,
                HasOffset = true,
                FontSize = IServiceHelper.GetService<IMainViewModel>().FontSize,
            };


            // The leader stroke is bound to the label colour through BindLabelColour rather than
            // set once.
            service.BindLabelColour(label, MapCornerLabel.LeaderStrokeProperty);


            service.AttachCornerLabelHandlers(label, cornerName, index);


            // Corners with no recorded severity count as None.
            IReadOnlyDictionary<string, CornerInsightSeverity> cornerSeverities = IServiceHelper.GetService<IInsightsService>().GetCornerSeverities();


            // The amber image is always assigned. ShouldShowBlob alone decides whether it is
            // shown.
            label.BlobImage = MapService.BlobAmberImage;


            label.ShowBlob = MapService.ShouldShowBlob(
                cornerSeverities.GetValueOrDefault(cornerName, CornerInsightSeverity.None)
            );

            // The label is stored by corner index, and an earlier label at the same index is
            // replaced.
            service.cornerLabelsByIndex[index] = label;

            // The label is returned as object so that this method can serve as a factory callback.
            return label;
        }
    }

    private sealed class CornerLabelDragHandlersScope
    {
        public MapCornerLabel label;

        public string cornerName;

        public int cornerIndex;

        public MapService service;

        /// <summary>
        /// These accessors read and write the label directly, so drag code changes its offset and
        /// dragging flag without holding the label itself.
        /// </summary>
        internal double GetOffsetX()
        {
            return label.OffsetX;
        }

        internal double GetOffsetY()
        {
            return label.OffsetY;
        }

        internal void SetOffset(double x, double y)
        {
            label.OffsetX = x;
            label.OffsetY = y;
        }

        internal bool GetIsDragging()
        {
            return label.IsDragging;
        }

        internal void SetIsDragging(bool dragging)
        {
            label.IsDragging = dragging;
        }

        internal void OpenInsights()
        {
            CircuitToolsV3.Interfaces.Classes.IServiceHelper.GetService<CircuitToolsV3.Interfaces.Services.IInsightsService>().OpenInsightsAtCorner(cornerName);
        }

        internal void SaveOffset()
        {
            // Saving goes through StoreCornerLabelOffset with both the corner name and its index.
            service.StoreCornerLabelOffset(label, cornerName, cornerIndex);
        }
    }

    private sealed partial class CornerLabelDragScope
    {
        public MapService.CornerLabelScope parent;

        public bool armed;

        public FrameworkElement mapControl;

        /// <summary>
        /// Keeping the handler in a field leaves the same delegate instance on hand, which removing
        /// it with -= requires.
        /// </summary>
        public KeyEventHandler onKeyDown;

        public Point grabPoint;

        public double grabOffsetX;

        public double grabOffsetY;

        public double dragThresholdX;

        public double dragThresholdY;
    }
}
