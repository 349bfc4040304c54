/*
 * Turns recorded lap samples into map data points, keeps the map, the graph cursor and sector
 * highlighting in step as the pointer moves over the track, and draws draggable corner labels for
 * the current circuit. Lap data flows from lap models through GetLapViewModel into
 * IMapDataViewModel instances, which MapControl_MapPositionChanged and center read through
 * GetSelectedLapDataPointsSingle. Overlays are tracked by per-key Guid tags kept in a
 * LapMapOverlayData, so register and clear calls for the same key act on the same map overlay.
 * Corner labels are created by factories handed to the map, take their offsets from stored circuit
 * notes or a computed default, and on drag end write their new position into the selected
 * session's circuit notes and save them.
 */
using Melmevo.Core.Collections;
using Melmevo.Core.Windows;
using Melmevo.DataSource;
using Melmevo.DataTypes;
using Melmevo.Geodetics;
using Melmevo.MapsLibrary.Model;
using Melmevo.MapsLibrary.Service;
using Melmevo.MapsLibrary.Win.MapControl;
using Melmevo.MapsLibrary.Win.MapControl.MapObjects;
using Melmevo.MapsLibrary.Win.ViewModels;
using Melmevo.Utilities;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Controls;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using CircuitToolsV3.Implementations.Extensions;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using Melmevo.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CircuitToolsV3.Implementations.Helpers;

namespace CircuitToolsV3.Implementations.Services
{
    public partial class MapService : ServiceBase, IMapService,
    IInitializeService,
    IRecipient<SessionsViewModelTelemetrySetMessage>,
    IRecipient<SessionsViewModelSelectedSessionsChangedMessage>,
    IRecipient<SessionUnloadedMessage>,
    IRecipient<VideoPlaybackTimeChangedMessage>,
    IRecipient<AppearanceMessage>,
    IRecipient<MapPinBroughtIntoViewMessage>
    {
        /// <summary>
        /// Builds one map data set from a lap: returns null when either argument is null or no
        /// IMapDataViewModel can be resolved, otherwise one MapDataPoint per sample in sample
        /// order, with the cursor on the first point.
        /// </summary>
        private IMapDataViewModel GetLapViewModel(ILapModel iLapModel,ILapViewModel iLapViewModel)
        {
            if (iLapModel != null && iLapViewModel != null)
            {
                // Channel names are looked up through localization, so they must match the names
                // the samples were stored under; a missing entry falls back to an empty name.
                string elapsedTime = LocalizationService.Instance["ChannelName_ElapsedTime"] ?? string.Empty;
                string sectorNumber = LocalizationService.Instance["ChannelName_SectorNumber"] ?? string.Empty;
                string deltaTime = LocalizationService.Instance["ChannelName_Delta"] ?? string.Empty;

                IMapDataViewModel? iMapDataViewModel = Ioc.Default.GetService<IMapDataViewModel>();
                if (iMapDataViewModel == null) return null;
                iMapDataViewModel.Key = iLapModel.Key;
                iMapDataViewModel.Color = iLapViewModel.DisplayColour;
                // Elapsed times are rebased on the first sample so each lap starts at zero, e.g.
                // samples at 125.3 s and 130.8 s become 0 and 5.5 s; an empty lap gives start 0
                // and no points.
                double startTime = iLapModel.SampleModels.ElementAtOrDefault(0)?.GetChannelValue(elapsedTime) ?? 0;
                foreach (ISampleModel sampleModel in iLapModel.SampleModels)
                {
                    double lapTime = sampleModel.GetChannelValue(elapsedTime) - startTime;
                    double latitudeMinutes = sampleModel.GetChannelValue(VBoxChannel.Latitude);
                    // Latitude and longitude channels hold minutes, while Geodetic is built from
                    // radians, the unit GetHeading and the map conversions also work in.
                    double latitude = Maths.MinutesToRadians(latitudeMinutes);
                    double longitudeMinutes = sampleModel.GetChannelValue(VBoxChannel.Longitude);
                    double longitude = Maths.MinutesToRadians(longitudeMinutes);
                    double altitude = sampleModel.GetChannelValue(VBoxChannel.Altitude);
                    double heading = sampleModel.GetChannelValue(VBoxChannel.SpeedHeading);
                    // The sector channel value is truncated to an int, so 2.9 becomes sector 2.
                    int currentSectorNumber = (int)sampleModel.GetChannelValue(sectorNumber);
                    double speed = sampleModel.GetChannelValue(VBoxChannel.SpeedKMH);
                    double deltaT = sampleModel.GetChannelValue(deltaTime);
                    iMapDataViewModel.DataPoints.Add(new MapDataPoint(lapTime, new Melmevo.Geodetics.Geodetic(latitude, longitude, altitude), heading, currentSectorNumber, speed, deltaT));
                }
                // With no samples the cursor is left null.
                iMapDataViewModel.Cursor = iMapDataViewModel.DataPoints.FirstOrDefault();
                return iMapDataViewModel;
            }
            return null;
        }

        /// <summary>
        /// Runs when the map reports the pointer position with, per overlay tag, the nearest point
        /// index and its distance; it decides sector highlighting and moves the graph cursor to the
        /// matching sample.
        /// </summary>
        private void MapControl_MapPositionChanged(object? sender, (Geodetic centre, Dictionary<Guid, (int lapIdx, Geodetic position, double distance)> closestIndices) e)
        {
            // While VideoPlaybackSyncedCursorValue holds a value, pointer movement changes neither
            // highlighting nor the cursor.
            if (VideoPlaybackSyncedCursorValue != null) return;
            IMapDataViewModel? mapData = GetSelectedLapDataPointsSingle(false, false);
            if (mapData == null) return;
            Guid lapTag;
            // Only a lap whose Key has a Guid in lap.Tags can be matched against the map's
            // nearest-point results.
            if (!lap.Tags.TryGetValue(mapData.Key, out lapTag))
            {
                return;
            }
            // Dictionary keys are unique, so at most one entry matches; if none does, the default
            // pair has distance 0 and index 0 and the code goes on with the first point.
            var closest = e.closestIndices.Where(c => c.Key == lapTag).OrderBy(x => x.Value.distance).FirstOrDefault();
            // A pointer at or beyond tm.GateWidthMetres from the lap only re-sends the highlight
            // for the sector already chosen, if any, and leaves the cursor alone.
            if (closest.Value.distance >= tm.GateWidthMetres)
            {
                // Sector bar items are zero-based while sector numbers are one-based, so index 2
                // maps to sector 3.
                int? sectorToHighlight = (to.CurrentSectorBarItem.IsEmpty() ? null : (int?)to.CurrentSectorBarItem.Index + 1);
                if(sectorToHighlight != null)
                {
                    IServiceHelper.Send(ChartHighlightRequestEventMessage.Create(sectorToHighlight.Value, ChartHighlightRequestEventMessage.ChartType.Map));
                }
                return;
            }


            // Near the track, the sector under the pointer is highlighted only when Ctrl is held
            // or a sector is already selected, and only when it differs, so moving within the same
            // sector sends nothing.
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl) || to.CurrentSectorBarItem.IsEmpty() == false)
            {
                // The index comes from the map, so it is checked against the point count before
                // use.
                if(mapData.DataPoints.Count > closest.Value.lapIdx)
                {
                    int currentSectorNumber = mapData.DataPoints[closest.Value.lapIdx].SectorNumber;
                    if (currentSectorNumber != to.CurrentSectorBarItem.Index + 1)
                    {
                        IServiceHelper.Send(ChartHighlightRequestEventMessage.Create(currentSectorNumber, ChartHighlightRequestEventMessage.ChartType.Map));
                    }
                }
            }
            if (tn.GetLapModel(mapData.Key) == null) return;

            //On mouse move, update graph cursor
            int idx = closest.Value.lapIdx;
            // The index is turned into a value on the graph's axis: distance mode maps elapsed
            // time through VideoCursorToDistanceCursor, time mode uses elapsed time directly, and
            // any other mode uses the sample index.
            if (idx < mapData.DataPoints.Count)
            {
                double elapsedTime = mapData.DataPoints[idx].ElapsedTime;
                to.CursorValue = to.GraphMode switch
                {
                    GraphMode.Distance => to.VideoCursorToDistanceCursor(elapsedTime),
                    GraphMode.Time => elapsedTime,
                    _ => idx,
                };
            }
        }
        /// <summary>
        /// Moves the map to the cursor of the given lap, or of the lap picked by
        /// GetSelectedLapDataPointsSingle(true, false); does nothing when tp.CenterOnVehicle is off
        /// or no lap is found.
        /// </summary>
        private void center(IMapDataViewModel? lapDataToCenterOn = null)
        {
            if (!tp.CenterOnVehicle) return;
            if (lapDataToCenterOn == null) lapDataToCenterOn = GetSelectedLapDataPointsSingle(true, false);
            if (lapDataToCenterOn == null) return;
            // Any exception from positioning the map is swallowed, so a failed centre never
            // reaches the caller.
            try
            {
                (tp.Map).SetMapPosition(lapDataToCenterOn.Cursor.Location);
            }
            catch
            {/* ignored */}
        }
        /// <summary>
        /// Returns the initial bearing in degrees from previousPosition to position, both in
        /// radians, using the great-circle bearing formula with atan2; adding 360 and taking the
        /// remainder maps atan2's range into 0 up to but not including 360, so -90 becomes 270.
        /// </summary>
        private static double GetHeading(Geodetic position, Geodetic previousPosition)
        {
            var NormalizeLatitude1 = previousPosition.Latitude;
            var latitude1 = previousPosition.Longitude;
            var NormalizeLatitude2 = position.Latitude;
            double longitudeDifference = position.Longitude - latitude1;
            double y = Math.Sin(longitudeDifference) * Math.Cos(NormalizeLatitude2);
            double x = Math.Cos(NormalizeLatitude1) * Math.Sin(NormalizeLatitude2) - Math.Sin(NormalizeLatitude1) * Math.Cos(NormalizeLatitude2) * Math.Cos(longitudeDifference);
            return ((Math.Atan2(y, x).ToDegrees()) + 360) % 360;
        }

        // given two data points and a target fraction, return the interpolated data point between them
        private static MapDataPoint SetCursorInterpolated(MapDataPoint start, MapDataPoint end, double targetPositionIndex)
        {
            // A zero or negative fraction is replaced by the midpoint, so a caller passing 0 gets
            // a point halfway between start and end.
            if (targetPositionIndex <= 0) targetPositionIndex = 0.5f;
            // E.g. start at 10 s, end at 12 s and fraction 0.25 give 10.5 s; fraction then works
            // back out to 0.25, and every channel is moved a quarter of the way along.
            double targetElapsedTime = start.ElapsedTime + (targetPositionIndex * (end.ElapsedTime - start.ElapsedTime));

            double fraction = (targetElapsedTime - start.ElapsedTime) / (end.ElapsedTime - start.ElapsedTime);
            double latitude = start.Location.Latitude + ((end.Location.Latitude - start.Location.Latitude) * fraction);
            double longitude = start.Location.Longitude + ((end.Location.Longitude - start.Location.Longitude) * fraction);
            double altitude = start.Location.Altitude + ((end.Location.Altitude - start.Location.Altitude) * fraction);
            // Heading goes through InterpolateHeading rather than a straight blend, as headings
            // wrap at 360 degrees.
            double heading = MapExtensionMethods.InterpolateHeading(start.Heading, end.Heading, fraction);
            double speed = start.Speed + ((end.Speed - start.Speed) * fraction);
            double deltaTime = start.DeltaT + ((end.DeltaT - start.DeltaT) * fraction);
            // The sector number is not interpolated; the start point's sector is kept.
            return new MapDataPoint(targetElapsedTime, new Geodetic(latitude, longitude, altitude), heading, start.SectorNumber, speed, deltaTime);
        }

        /// <summary>
        /// Picks the lap data that single-lap features work on. In SessionMode.All it returns the
        /// best lap, or else the shortest, built fresh from the lap models when alwaysGetSingleLap
        /// is set, and otherwise the first entry in tp.LapData. In other modes it returns the
        /// selected entry of tp.LapData; with none selected it builds data for the shortest lap
        /// model when selectedLapsOnly is false, and returns null when it is true.
        /// </summary>
        private IMapDataViewModel? GetSelectedLapDataPointsSingle(bool selectedLapsOnly = false, bool alwaysGetSingleLap = false)
        {
            IMapDataViewModel? toReturn = null;
            if (tm.SessionMode == SessionMode.All)
            {
                if (alwaysGetSingleLap)
                {
                    var (iLapModels, iLapViewModels) = tn.GetAllLapModelsAndLapViewModels();
                    var best = iLapViewModels.Where(y => y.IsBest).FirstOrDefault();
                    // A lap flagged IsBest wins; among equal TimeSpanLength values the first in
                    // list order is kept.
                    var referenceLapViewModel = best ?? iLapViewModels.OrderBy(x => x.TimeSpanLength).FirstOrDefault();
                    // With no lap view models, referenceLapViewModel is null, no model matches and
                    // GetLapViewModel returns null.
                    var referenceLapModel = iLapModels.FirstOrDefault(x => x.Key == referenceLapViewModel?.Key);
                    return GetLapViewModel(referenceLapModel, referenceLapViewModel);
                }
                return tp.LapData.FirstOrDefault();
            }

            IMapDataViewModel? selectedLap = tp.LapData.FirstOrDefault(x => x.IsSelected == true);

            if (selectedLap == null && selectedLapsOnly == false)
            {
                if (selectedLapsOnly)
                {
                    selectedLap = tp.LapData.OrderBy(x => x.LapTime).FirstOrDefault();
                }
                else
                {
                    // With no lap models the default tuple has null items, so GetLapViewModel
                    // returns null.
                    var temp = tp.LapModels.OrderBy(x => x.Item2.TimeSpanLength).FirstOrDefault();
                    selectedLap = GetLapViewModel(temp.Item1, temp.Item2);
                }
            }
            return selectedLap;
        }

        // add the generic overlay to the map in a persistent manner
        private void RegisterMarkerOverlay(string key, LapMapOverlayData data, Func<object> createShape)
        {
            // The Guid for a key is made once and stored in data.Tags, so later calls with that
            // key hand the map the same tag and layer rather than a new one.
            if (!data.Tags.TryGetValue(key, out var tag))
            {
                tag = Guid.NewGuid();
                data.Tags[key] = tag;
            }
            tp.Map.RegisterMarkerOverlay(tag, createShape, data.LayerIndex);
        }

        /// <summary>
        /// Same tag handling as the shape overload, but registers a route style named by a resource
        /// key.
        /// </summary>
        private void RegisterMarkerOverlay(string key, LapMapOverlayData data, string styleResourceKey)
        {
            if (!data.Tags.TryGetValue(key, out var tag))
            {
                tag = Guid.NewGuid();
                data.Tags[key] = tag;
            }
            tp.Map.RegisterRouteStyle(tag, styleResourceKey, data.LayerIndex);
        }

        /// <summary>
        /// Sends a null shape for the key's tag and forgets the tag, so the next registration with
        /// that key gets a new Guid; unknown keys are ignored.
        /// </summary>
        private void ClearMarkerOverlay(string key, LapMapOverlayData data)
        {
            if (data.Tags.TryGetValue(key, out var tag))
            {
                tp.Map.UpdateMarkerOverlay(tag, null);
                data.Tags.Remove(key);
            }
        }

        /// <summary>
        /// Route counterpart of ClearMarkerOverlay: empties the route's points, then forgets the
        /// tag.
        /// </summary>
        private void ClearRouteOverlay(string key, LapMapOverlayData data)
        {
            if (data.Tags.TryGetValue(key, out var tag))
            {
                tp.Map.UpdateRouteOverlay(tag, Array.Empty<Geodetic>());
                data.Tags.Remove(key);
            }
        }

        // the corner definitions of the current circuit
        private List<CornerDefinition>? GetCircuitNoteDisplayModels()
        {
            // Null when there is no current circuit, which callers treat like an empty list.
            return tq.CurrentCircuit?.Corners;
        }

        // clear the old corner labels, then
        // create a MapCornerLabel for each corner of the current circuit, and register it as a component
        private void RenderCornerMarkers()
        {
            // With no corners the method returns before clearing cornerLabelsByIndex, so labels
            // from an earlier render stay in it.
            var cornerDefinitions = GetCircuitNoteDisplayModels();
            if (cornerDefinitions == null || cornerDefinitions.Count <= 0) return;
            cornerLabelsByIndex.Clear();

            var brush = new SolidColorBrush(Color.FromRgb(255, 0, 0));
            // Frozen brushes cannot change afterwards and can be shared by every label the
            // factories create.
            brush.Freeze();
            var brushRight = new SolidColorBrush(Color.FromRgb(0, 180, 0));
            brushRight.Freeze();
            (double centroidLat, double centroidLon) = GetCentroid(cornerDefinitions);
            for (int i = 0; i < cornerDefinitions.Count; i++)
            {
                var def = cornerDefinitions[i];
                // Unnamed corners get no label, but i still advances, so Corner_ keys and
                // cornerLabelsByIndex follow positions in the full definition list.
                if (string.IsNullOrWhiteSpace(def.Name)) continue;
                // Corners with IsRight set get the green brush, all others the red one.
                var color = def.IsRight ? brushRight : brush;

                // label is placed relative to apex, with a default offset away from the entry-to-exit direction, and a stored CircuitNote.LabelLat/Lon overrides
                double apexLat = (def.EntryLatMinutes + def.ExitLatMinutes) / 2.0;
                double apexLon = (def.EntryLonMinutes + def.ExitLonMinutes) / 2.0;

                // The offset is worked out now, against the map view at render time, and handed to
                // the label when its factory runs.
                var (labelOffsetX, labelOffsetY) = GetLabelOffset(def, apexLat, apexLon, centroidLat, centroidLon);

                // Build the label as a reusable UI element, and register it with the map as a component
                // so it is repositioned correctly when the map pans/zooms or takes a screenshot
                int idx = i;
                string name = def.Name;
                // The factory uses idx, a copy of i, because a lambda capturing the for variable
                // would see its value after the loop ends, not this iteration's.
                RegisterMarkerOverlay($"Corner_{i}", cornerMarkers, () =>
                {
                    var label = new MapCornerLabel();
                    // The label is recorded inside the factory, so it appears in
                    // cornerLabelsByIndex only once the map calls it.
                    cornerLabelsByIndex[idx] = label;
                    label.LabelColor = color;
                    label.SetLabelText(name);
                    label.SetInitialOffset(labelOffsetX, labelOffsetY);
                    SetupLabelDrag(label, name, idx);
                    return label;
                });
            }
        }

        /// <summary>
        /// Returns the label's pixel offset from the apex: when the selected session has a note for
        /// this corner with both LabelLat and LabelLon, both points are projected through
        /// IMapUIService and subtracted; otherwise the default from GetOutwardOffset.
        /// </summary>
        private (double labelOffsetX, double labelOffsetY) GetLabelOffset(CornerDefinition corner,
            double apexLat, double apexLon, double centroidLat, double centroidLon)
        {
            // check if this corner has a stored label override, and if so return that offset relative to the apex
            var note = GetStoredCircuitNote(corner.Name);
            // The stored note is found by corner name, so a corner whose name changes no longer
            // finds its saved position.
            if (note?.LabelLat != null && note?.LabelLon != null)
            {
                var mapUIService = IServiceHelper.GetService<IMapUIService>();
                var apexPixel = mapUIService.ConvertGeodeticToUIPosition(ToRad(apexLat, apexLon));
                var labelPixel = mapUIService.ConvertGeodeticToUIPosition(ToRad(
                note.LabelLat.Value,
                note.LabelLon.Value));
                // E.g. apex at pixel (400, 300) and stored label at (460, 250) give an offset of
                // (60, -50).
                return (labelPixel.Item1 - apexPixel.Item1, labelPixel.Item2 - apexPixel.Item2);
            }
            // otherwise fall back to a default offset away from the entry-to-exit direction
            double entryLatInMinutes = corner.ExitLatMinutes - corner.EntryLatMinutes;
            double entryLonInMinutes = corner.ExitLonMinutes - corner.EntryLonMinutes;
            return GetOutwardOffset(apexLat, apexLon, entryLatInMinutes, entryLonInMinutes, centroidLat, centroidLon, 80);
        }

        // wire up drag-to-relocate on a single label instance
        private void SetupLabelDrag(MapCornerLabel label, string cornerName, int cornerIndex)
        {
            // Binds the generic drag handler to this label: offset getters and setters are wrapped
            // in try/catch so a failing label reads as offset 0 and not dragging, a finished drag
            // saves the position, and a lost capture does nothing more.
            SetupDragWithKeyboard(new DragKeyboardOptions(
                label,
                label.DragCanvas,
                () => { try { return label.OffsetX; } catch { return 0; } },
                () => { try { return label.OffsetY; } catch { return 0; } },
                (a, b) => { try { label.OffsetX=a; label.OffsetY=b; } catch { } },
                () => { try { return label.IsDragging; } catch { return false; } },
                (isDragging) => { try { label.IsDragging = isDragging; } catch { } },
                () => saveLabelPosition(label, cornerName, cornerIndex),
                () => { }
            ));
        }
        

        // custom drag to move a label within the map, with arrow key support for precise positioning
        private void SetupDragWithKeyboard(DragKeyboardOptions options)
        {
            // Attaches mouse handlers to options.Element for its whole lifetime; the locals below
            // are captured by those closures and hold one drag's state. armed is true from button
            // down until release or capture loss, and only then do moves and arrow keys act. The
            // new offset is always the grab-time offset plus the pointer movement.
            var dragThresholdX = SystemParameters.MinimumHorizontalDragDistance;
            var dragThresholdY = SystemParameters.MinimumVerticalDragDistance;
            KeyEventHandler? onKeyDown = null;
            FrameworkElement? mapControl = null;
            bool armed = false;
            Point grabPoint = default;
            double grabOffsetX = 0;
            double grabOffsetY = 0;
            options.Element.PreviewMouseLeftButtonDown += CircuitElement_MouseLeftButtonDown;
            options.Element.PreviewMouseMove += CircuitElement_MouseMove;
            options.Element.PreviewMouseLeftButtonUp += CircuitElement_MouseLeftButtonUp;
            options.Element.LostMouseCapture += CircuitElement_LostMouseCapture;

            void CircuitElement_KeyDown(object sender, KeyEventArgs e)
            {
                // With Alt held WPF reports Key.System and puts the real key in SystemKey, so
                // arrows still nudge then.
                var key = ((e.Key == Key.System) ? e.SystemKey : e.Key);
                if (!armed) return;
                switch (key)
                {
                    // Each arrow moves the stored start offset by one pixel, so a later mouse move
                    // keeps the nudge on top of the pointer delta.
                    case Key.Left: grabOffsetX -= 1; break;
                    case Key.Right: grabOffsetX += 1; break;
                    case Key.Up: grabOffsetY -= 1; break;
                    case Key.Down: grabOffsetY += 1; break;
                    // Other keys are left unhandled so they still reach the map.
                    default: return;
                }
                e.Handled = true;
                if (!options.OnIsDraggingSupplier())
                    options.OnDraggingChanged(true);
                options.OnDragDelta(grabOffsetX, grabOffsetY);
            }

            void CircuitElement_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
            {
                // Keyboard nudging needs the enclosing map control to take focus; for elements
                // that are not a MapCornerLabel, mapControl stays null and no key handler is
                // attached.
                mapControl = options.Element is MapCornerLabel cornerLabel ? FindMapControl(cornerLabel) : null;
                grabPoint = e.GetPosition(options.DragCanvas);
                // The offsets at grab time are the base that all later deltas add to.
                grabOffsetX = options.OnDragStarting();
                grabOffsetY = options.OnDragStarting2();
                armed = true;
                // Capturing the mouse keeps move and up events coming even when the pointer leaves
                // the small label.
                options.Element.CaptureMouse();
                if (mapControl != null)
                {
                    mapControl.Focus();
                    onKeyDown = CircuitElement_KeyDown;
                    mapControl.PreviewKeyDown += onKeyDown;
                }
                // Marking the preview press handled stops it routing further, so elements below
                // the label do not also act on it.
                e.Handled = true;
            }
            void CircuitElement_MouseMove(object sender, MouseEventArgs e)
            {
                if (!armed || e.LeftButton != MouseButtonState.Pressed || options.Element.IsMouseCaptured == false)
                    return;
                var currentPosition = e.GetPosition(options.DragCanvas);
                double deltaX = currentPosition.X - grabPoint.X;
                double deltaY = currentPosition.Y - grabPoint.Y;
                if (!options.OnIsDraggingSupplier())
                {
                    // Until dragging starts, moves smaller than the system drag distance on both
                    // axes are ignored, so a plain click does not shift the label.
                    if (Math.Abs(deltaX) < dragThresholdX && Math.Abs(deltaY) < dragThresholdY)
                        return;
                    options.OnDraggingChanged(true);
                }
                // E.g. start offset (60, -50) and pointer moved by (12, 5) set the offset to (72,
                // -45).
                options.OnDragDelta(grabOffsetX + deltaX, grabOffsetY + deltaY);
                e.Handled = true;
            }
            void CircuitElement_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
            {
                if (!armed) return;
                // The dragging flag is read before UnsubscribeDrag, which releases capture.
                bool wasDragging = options.OnIsDraggingSupplier();
                UnsubscribeDrag();
                // A press and release without a drag stops here without saving.
                if (!wasDragging) return;
                options.OnDraggingChanged(false);
                try
                {
                    // Exceptions from the end callback, here the save, are swallowed so they do
                    // not escape the mouse handler.
                    options.OnDragEnd();
                }
                catch
                { /* ignored */ }
                e.Handled = true;
            }
            void CircuitElement_LostMouseCapture(object sender, MouseEventArgs e)
            {
                // UnsubscribeDrag clears armed before releasing capture, so a release from the
                // button-up path returns here at once; only an outside loss of capture cancels the
                // drag here, without saving.
                if (!armed) return;
                UnsubscribeDrag();
                if (options.OnIsDraggingSupplier())
                    options.OnDraggingChanged(false);
                options.OnLostMouseCapture();
            }
            void UnsubscribeDrag()
            {
                // armed is cleared first so the LostMouseCapture raised by ReleaseMouseCapture is
                // ignored.
                armed = false;
                DetachKeyboard();
                if (options.Element.IsMouseCaptured)
                    options.Element.ReleaseMouseCapture();
            }
            void DetachKeyboard()
            {
                // Unhooks the key handler from the control it was attached to, so arrow keys stop
                // moving the label once the drag ends.
                if (onKeyDown != null && mapControl != null)
                {
                    mapControl.PreviewKeyDown -= onKeyDown;
                }
                onKeyDown = null;
                mapControl = null;
            }
        }

        // called when user finishes dragging a corner label. Converts the label's new pixel position back to geodetic
        // and writes it into a CircuitNote (the model), then saves the session.
        private void saveLabelPosition(MapCornerLabel label, string cornerName, int cornerIndex)
        {
            // Writes the dragged label's position into the selected session's circuit notes and
            // saves them; nothing is saved when there is no selected session with notes, the index
            // is outside the current corner list, or no map control encloses the label.
            var session = GetSelectedSessionModel();
            if (session?.CircuitNotes == null) return;

            // use the current circuit's corner definitions directly (not session.CircuitNotes) so that the 
            // circuit notes will work when video sessions are loaded
            var cornerDefinitions = GetCircuitNoteDisplayModels();
            if (cornerDefinitions == null || cornerIndex < 0 || cornerIndex >= cornerDefinitions.Count) return;

            var def = cornerDefinitions[cornerIndex];
            // The apex is only used as the endpoint of a newly created note.
            double apexLat = (def.EntryLatMinutes + def.ExitLatMinutes) / 2.0;
            double apexLon = (def.EntryLonMinutes + def.ExitLonMinutes) / 2.0;

            // get screen position of the label: needs to be translated from local canvas coords -> map control coords -> geo
            var mapControl = FindMapControl(label);
            if (mapControl == null) return;

            // The label's offset is a point in DragCanvas coordinates, so it is translated into
            // map control coordinates before IMapUIService turns it into a position.
            var labelScreenPos = label.DragCanvas.TranslatePoint(
                new Point(label.OffsetX, label.OffsetY), mapControl);
            var mapUIService = IServiceHelper.GetService<IMapUIService>();
            var geoInRadians = mapUIService.ConvertUIPositionToGeodetic(labelScreenPos.X, labelScreenPos.Y);

            // convert geodetic (radians) to minutes for consistency with corner definitions and the JSON file
            double latMinutes = Math.Round(Maths.RadiansToMinutes(geoInRadians.Latitude),4);
            double lonMinutes = Math.Round(Maths.RadiansToMinutes(geoInRadians.Longitude),4);

            //Write into session.CircuitNotes

            int existingIdx = session.CircuitNotes.FindIndex(n => n.Id == cornerName);
            if (existingIdx >= 0)
            {
                // with makes a copy with only the label fields changed and puts it back at the
                // same index, keeping the other fields.
                session.CircuitNotes[existingIdx] = session.CircuitNotes[existingIdx] with
                {
                    LabelLat = latMinutes,
                    LabelLon = lonMinutes
                };
            }
            else
            {
                // A corner with no note yet gets one with the apex as endpoint and empty text.
                session.CircuitNotes.Add(new CircuitNote
                {
                    Id = cornerName,
                    EndpointLat = apexLat,
                    EndpointLon = apexLon,
                    Text = string.Empty,
                    LabelLat = latMinutes,
                    LabelLon = lonMinutes,
                });
            }

            // The whole notes list is saved under the session's key after every drag.
            IServiceHelper.GetService<IFileService>()
                .SaveCircuitNotes(session.Key, session.CircuitNotes);
        }

        // resolve the session matching the currently selected ViewModel
        private ISessionModel? GetSelectedSessionModel()
        {
            // Get the session view model from the active session
            var selectedSessionVm = tr.SessionViewModels
                .FirstOrDefault(x => x.IsSelected && x.State != SessionState.HighlightDisabled);
            // Takes the first selected session view model that is not HighlightDisabled and
            // matches the session model by telemetry file path; null when none is selected or no
            // path matches.
            return selectedSessionVm is null ? null : tq.SessionModels.FirstOrDefault(s => s.TelemetryFilePath == selectedSessionVm.TelemetryFilepath);
        }

        /// <summary>
        /// Returns the selected session's note whose Id equals the corner name, or null when there
        /// is no session, no notes or no match.
        /// </summary>
        private CircuitNote? GetStoredCircuitNote(string cornerName)
        {
            var session = GetSelectedSessionModel();
            if (session is null) return null;
            var notes= session.CircuitNotes;
            return notes is null ? null : notes.FirstOrDefault(n => n.Id == cornerName);
        }


        /// <summary>
        /// Averages the apex midpoints of named corners, the same ones that get labels; e.g. apex
        /// latitudes 3000 and 3002 give 3001. With no named corners it returns (0, 0).
        /// </summary>
        private static (double centroidLat, double centroidLon) GetCentroid(List<CornerDefinition> corners)
        {
            var validCorners = corners.Where(c => !string.IsNullOrWhiteSpace(c.Name)).ToList();
            if (validCorners.Count == 0) return (0, 0);
            double centroidLat = validCorners.Average(c => (c.EntryLatMinutes + c.ExitLatMinutes) / 2.0);
            double centroidLon = validCorners.Average(c => (c.EntryLonMinutes + c.ExitLonMinutes) / 2.0);
            return (centroidLat, centroidLon);
        }
    }
}
