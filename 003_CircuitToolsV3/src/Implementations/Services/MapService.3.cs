/*
 * Places corner-name labels and circuit-note bubbles on the track map as marker overlays,
 * identified by tag, and keeps them in step with the checked session's notes. UpdateCornerLabels
 * anchors each named corner at the midpoint of its entry and exit. It hides a corner's label when
 * a note with text carries the same identifier, as found by GetVisibleCircuitNoteIds.
 * UpdateCircuitNoteMarkers adds, updates or hides one overlay per note; each control is built by a
 * factory registered with the map, and each bubble offset comes from a saved label position or
 * from the outward-vector helpers. Dragging a bubble moves the leader end in place, and on drop
 * SaveLabelOffset turns the bubble centre back into minutes of latitude and longitude and writes
 * the notes to file.
 */
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Controls;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using Melmevo.Core;
using Melmevo.DataTypes;
using Melmevo.Geodetics;
using Melmevo.MapsLibrary;
using Melmevo.MapsLibrary.Model;
using Melmevo.MapsLibrary.Service;
using Melmevo.MapsLibrary.Win.ViewModels;
using Melmevo.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CircuitToolsV3.Implementations.Services;

public partial class MapService : ServiceBase, IMapService, IInitializeService,
                          CommunityToolkit.Mvvm.Messaging.IRecipient<MapSection>,
                          CommunityToolkit.Mvvm.Messaging.IRecipient<MapRenderingMode>,
                          CommunityToolkit.Mvvm.Messaging.IRecipient<MapHighlight>,
                          CommunityToolkit.Mvvm.Messaging.IRecipient<MapZoom>,
                          CommunityToolkit.Mvvm.Messaging.IRecipient<PaletteChanged>,
                          CommunityToolkit.Mvvm.Messaging.IRecipient<SessionPropertyChanged>,
                          CommunityToolkit.Mvvm.Messaging.IRecipient<CircuitNotesChanged>
{
    // ----------- Offset vector helpers -----------

    /// <summary>
    /// Compute a UI-pixel offset for a badge near a corner: <paramref name="pixels"/> perpendicular to the
    /// direction described by (<paramref name="tangentLatMinutes"/>, <paramref name="tangentLonMinutes"/>),
    /// on the side facing away from the track centroid.
    /// Longitude deltas are multiplied by cos(lat) to get a true-geographic plane.
    /// Falls back to <see cref="CornerLabelOutwardOffset"/> when the tangent is degenerate.
    /// </summary>
    private static (double, double) TangentOutwardOffset(
        double latMinutes, double lonMinutes,
        double tangentLatMinutes, double tangentLonMinutes,
        double centroidLat, double centroidLon,
        double pixels = 80.0)
    {
        // Latitude in minutes is turned into radians (minutes / 60 gives degrees) so its cosine
        // can shrink longitude deltas; at 3000 minutes (50°) cosLat is about 0.643, so one minute
        // of longitude counts as 0.643 of a minute of latitude.
        var cosLat = Math.Cos(latMinutes / 60.0 * Math.PI / 180.0);
        var tanX = tangentLonMinutes * cosLat;
        // Latitude is negated because screen Y grows downwards while latitude grows northwards.
        var tanY = -tangentLatMinutes;
        var mag = Math.Sqrt(tanX * tanX + tanY * tanY);
        // A tangent shorter than 1e-9, such as a corner whose entry and exit coincide, has no
        // usable direction, so the centroid-based offset is used instead.
        if (mag < 1e-9) return CornerLabelOutwardOffset(latMinutes, lonMinutes, centroidLat, centroidLon, pixels);

        tanX /= mag;
        tanY /= mag;

        // Outward direction: from the centroid towards the point, in screen orientation (Y down).
        var outwardX = (lonMinutes - centroidLon) * cosLat;
        var outwardY = -(latMinutes - centroidLat);

        // Candidate direction: perpendicular to the tangent; flipped if it points towards the centroid.
        double candX = -tanY, candY = tanX;
        // Turning the tangent a quarter turn gives one of its two normals, and the dot product
        // with the outward vector tells which side it faces. Example: a due-east tangent
        // normalises to (1, 0) and gives candidate (0, 1), pointing down the screen. For a point
        // south of the centroid outwardY is positive, the dot is positive and (0, 80) is returned;
        // for a point north of it the result flips to (0, -80).
        var dot = candX * outwardX + candY * outwardY;
        // A dot of exactly zero, where the normal is square to the outward vector, keeps the
        // unflipped candidate.
        if (dot < 0)
        {
            candX = -candX;
            candY = -candY;
        }

        // The candidate has unit length, so scaling gives an offset exactly pixels long.
        return (candX * pixels, candY * pixels);
    }

    /// <summary>
    /// Offset of <paramref name="pixels"/> pointing from the track centroid through the given point.
    /// </summary>
    private static (double, double) CornerLabelOutwardOffset(
        double latMinutes, double lonMinutes,
        double centroidLat, double centroidLon,
        double pixels = 80.0)
    {
        // Longitude deltas are scaled by cos(lat) so the direction is geographically true.
        var cosLat = Math.Cos(latMinutes / 60.0 * Math.PI / 180.0);
        var dxMinutes = (lonMinutes - centroidLon) * cosLat;
        var dyMinutes = -(latMinutes - centroidLat);
        var mag = Math.Sqrt(dxMinutes * dxMinutes + dyMinutes * dyMinutes);
        // When the point sits on the centroid the direction is undefined and the offset goes
        // straight up by pixels. Example: at latitude 0 (cosLat 1), a point 0.1 minute east of the
        // centroid gives dx 0.1, dy 0 and an offset of (80, 0).
        return mag < 1e-9 ? (0.0, -pixels) : (dxMinutes / mag * pixels, dyMinutes / mag * pixels);
    }

    /// <summary>
    /// Binds the brush as a resource reference rather than a fixed value, so a later change to that
    /// resource restyles lines already on screen; OSM uses one stroke key and every other provider
    /// the over-map key.
    /// </summary>
    private void ApplyLeaderStrokeService(FrameworkElement element, DependencyProperty property)
    {
        var key = this.tp.MapProvider == MapProviderType.OSM
            ? CornerLabelLeaderStrokeKey
            : CornerLabelLeaderStrokeOverMapKey;
        element.SetResourceReference(property, key);
    }

    private void UpdateCornerLabels()
    {
        // Corner labels are shown only when the display mode is All and at least one corner is
        // defined; otherwise every corner overlay below receives a null position.
        var corners = GetActiveCornerDefinitions();
        var hasNamedCorners = this.tm.CornerLabelDisplay == CornerLabelDisplay.All
                              && corners is { Count: > 0 };
        // The corner overlays are drawn once, on first need; the presence of the Corner_0 tag is
        // taken to mean that all of them exist.
        if (hasNamedCorners && !this.cornerMarkers.Tags.ContainsKey("Corner_0"))
            DrawCorners();

        // Holds the identifiers of notes with text; a corner whose name is in this set gives way
        // to the note bubble.
        var markeredOff = GetVisibleCircuitNoteIds();
        var severities = hasNamedCorners
            ? IServiceHelper.GetService<IInsightsService>().GetCornerSeverities()
            : null;
        var fontSize = IServiceHelper.GetService<IMainViewModel>().FontSize;
        // The centroid is only used for labels that are applied, which already requires named
        // corners, so the (0, 0) fallback never places a label.
        var (centroidLat, centroidLon) = hasNamedCorners
            ? TrackCentroid(corners!)
            : (0.0, 0.0);

        // The loop also runs when labels are off, so that existing corner overlays get hidden.
        for (int clIndex = 0; clIndex < (corners?.Count ?? 0); clIndex++)
        {
            var cl = corners![clIndex];
            // Unnamed corners are left untouched and keep whatever position their overlay had.
            if (string.IsNullOrWhiteSpace(cl.Name)) continue;
            // This key format must match the tags stored by DrawCorners, since the index into the
            // corner list is the only link between a definition and its overlay.
            var key = $"Corner_{clIndex}";
            if (!this.cornerMarkers.Tags.TryGetValue(key, out var tag)) continue;
            // The anchor is the midpoint of entry and exit; entry 3000.10 and exit 3000.30 minutes
            // give 3000.20.
            var midLat = (cl.EntryLatMinutes + cl.ExitLatMinutes) / 2;
            var midLon = (cl.EntryLonMinutes + cl.ExitLonMinutes) / 2;
            var applyLabel = hasNamedCorners && !markeredOff.Contains(cl.Name);
            // A null position hides the overlay; a position places it at the midpoint.
            MarkerOverlayPosition? position = applyLabel
                ? new MarkerOverlayPosition(ToMapGeodetic(midLat, midLon), 0)
                : null;
            try
            {
                this.tp.Map.UpdateMarkerOverlay(
                    tag,
                    position,
                    null);
            }
            catch (NullReferenceException)
            {
                // A failing update is logged with the corner name and tag, and the loop carries on
                // with the next corner.
                RLLogger.GetLogger().LogMessage(
                    $"Corner {cl.Name}: FAILED (NullRef) tag={tag}");
            }

            // Only a label that is being shown and has a control for its index is restyled.
            if (applyLabel && this.cornerLabelsByIndex.TryGetValue(clIndex, out var labelControl))
            {
                // A label being dragged keeps its current offset; recomputing it here would snap
                // it back mid-drag.
                if (!labelControl.IsDragging)
                {
                    var (offX, offY) = ResolveCornerLabelOffset(cl, midLat, midLon, centroidLat, centroidLon);
                    labelControl.OffsetX = offX;
                    labelControl.OffsetY = offY;
                }
                labelControl.FontSize = fontSize;
                ApplyLeaderStrokeService(labelControl, MapCornerLabel.LeaderStrokeProperty);
                labelControl.BlobImage = BlobAmberImage;
                // Severity is looked up by corner name; with no severities, or no entry for the
                // name, it falls back to None.
                var sev = (severities?.GetValueOrDefault(cl.Name, CornerInsightSeverity.None))
                          ?? CornerInsightSeverity.None;
                labelControl.ShowBlob = ShouldShowCornerBlob(sev);
            }
        }
    }

    /// <summary>
    /// IDs of the selected session's circuit notes that have text; corners with these names show a note instead of a label.
    /// </summary>
    private HashSet<string> GetVisibleCircuitNoteIds()
    {
        // Ordinal comparison makes the match case-sensitive, so a note with Id T1 does not hide a
        // corner named t1.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        // Only the first checked session counts, and its model is matched by the full path of the
        // session file.
        var selectedSessionVm = this.tr.SessionViewModels.FirstOrDefault(x => x.Checked == CheckState.Checked);
        if (selectedSessionVm == null)
            return ids;

        var notes = this.tq.SessionModels.FirstOrDefault(x => x.File.FullName == selectedSessionVm.SessionFile.FullName)?.CircuitNotes;
        if (notes == null || notes.Count <= 0)
            return ids;

        foreach (var note in notes)
        {
            // Notes lacking text or an identifier are skipped; this is the same rule
            // UpdateCircuitNoteMarkers uses to decide which notes get a bubble.
            if (!string.IsNullOrEmpty(note.Text) && !string.IsNullOrEmpty(note.Id))
                ids.Add(note.Id);
        }
        return ids;
    }

    /// <summary>
    /// Walks the active session's circuit notes and adds, updates, or removes the map marker overlays.
    /// </summary>
    private void UpdateCircuitNoteMarkers()
    {
        // Labels switched off: hide every note marker.
        if (this.tm.CornerLabelDisplay == CornerLabelDisplay.None)
        {
            foreach (var marker in this.circuitNoteMarkersByKey.Values)
            {
                this.tp.Map.UpdateMarkerOverlay(
                    marker.Tag,
                    null,
                    null);
            }
            return;
        }

        // The session is resolved as in GetVisibleCircuitNoteIds. When none is checked, notes
        // stays null and the final loop hides every marker.
        var selectedSessionVm = this.tr.SessionViewModels.FirstOrDefault(x => x.Checked == CheckState.Checked);
        var session = selectedSessionVm == null
            ? null
            : this.tq.SessionModels.FirstOrDefault(x => x.File.FullName == selectedSessionVm.SessionFile.FullName);
        var corners = GetActiveCornerDefinitions();
        var (centroidLat, centroidLon) = corners is { Count: > 0 }
            ? TrackCentroid(corners)
            : (0.0, 0.0);
        // Unlike UpdateCornerLabels, any defined corner counts here, named or not; the
        // nearest-corner search still looks only at namedCorners.
        var hasNamedCorners = corners is { Count: > 0 };
        var namedCorners = corners is { Count: > 0 }
            ? corners.Where(c => !string.IsNullOrWhiteSpace(c.Name)).ToList()
            : new List<CornerDefinition>();
        // Collects the key of every note shown in this pass. Markers whose keys are missing are
        // hidden at the end, not removed, so they stay in the dictionary and are found again if
        // their note returns.
        var visibleKeys = new HashSet<string>();
        var severities = IServiceHelper.GetService<IInsightsService>().GetCornerSeverities();
        var notes = session?.CircuitNotes;

        if (notes != null && notes.Count > 0)
        {
            // Insert new note labels and boxes.
            foreach (var note in notes)
            {
                if (string.IsNullOrEmpty(note.Text))
                    continue;
                if (string.IsNullOrEmpty(note.Id))
                    continue;

                // The session key is part of the marker key, so the same note Id in two sessions
                // gets two separate overlays.
                var markerKey = session!.Key + "::note::" + note.Id;
                visibleKeys.Add(markerKey);

                var noteLat = note.EndpointLat;
                var noteLon = note.EndpointLon;
                // The offset is resolved on every pass, so a saved label position is reprojected
                // at the current map view and an unsaved one follows the current corner geometry.
                var (offX, offY) = ResolveCircuitNoteOffset(note, noteLat, noteLon,
                    namedCorners, hasNamedCorners, centroidLat, centroidLon);
                var markerPosition = new MarkerOverlayPosition(ToMapGeodetic(noteLat, noteLon), 0);

                // Note severities are looked up by note Id, in the same map that
                // UpdateCornerLabels reads by corner name.
                var severity = severities.GetValueOrDefault(note.Id, CornerInsightSeverity.None);
                // A new note gets a fresh Guid tag and a registered control factory; an existing
                // one is updated in place and keeps its control.
                if (!this.circuitNoteMarkersByKey.TryGetValue(markerKey, out var marker))
                {
                    marker = new CircuitNoteMarkerOverlay
                    {
                        Key = markerKey,
                        Tag = Guid.NewGuid(),
                        Id = note.Id,
                        SessionKey = session.Key,
                        OffsetX = offX,
                        OffsetY = offY,
                        CurrentText = note.Text,
                        EndpointLat = noteLat,
                        EndpointLon = noteLon,
                        Severity = severity
                    };

                    this.circuitNoteMarkersByKey[markerKey] = marker;
                    // The factory captures this marker, so the control it builds stores its
                    // Leader, Label and other element references back on this same object.
                    this.tp.Map.RegisterMarkerOverlay(marker.Tag, () => BuildCircuitNoteMarkerControl(marker), 8);
                }
                else
                {
                    marker.EndpointLat = noteLat;
                    marker.EndpointLon = noteLon;
                    marker.Severity = severity;
                    // Any offset the marker had, including one left by a drag, is replaced with
                    // the one just resolved.
                    UpdateCircuitNoteMarkerVisuals(marker, note.Text, offX, offY);
                    // The stroke is reapplied because the provider, and with it the resource key,
                    // may have changed since the leader was built.
                    if (marker.Leader is { } noteLeader)
                        ApplyLeaderStrokeService(noteLeader, Shape.StrokeProperty);
                }

                this.tp.Map.UpdateMarkerOverlay(
                    marker.Tag,
                    markerPosition,
                    null);
                // If the control has not been built yet, BlobImage is null and this does nothing.
                // BuildCircuitNoteMarkerControl then syncs the blob from marker.Severity, which is
                // why Severity is stored on the marker first.
                SyncCircuitNoteBlob(marker, severity);
            }
        }

        // Hide markers whose notes were deleted or have no text.
        foreach (var (key, marker) in this.circuitNoteMarkersByKey)
        {
            if (visibleKeys.Contains(key))
                continue;
            this.tp.Map.UpdateMarkerOverlay(
                marker.Tag,
                null,
                null);
        }
    }

    /// <summary>
    /// Returns the offset of the saved label position if present; otherwise computes a vector
    /// outward from the nearest named corner, or from the track centroid.
    /// The leader line still draws to the note's real lat/lon — only the badge moves.
    /// </summary>
    private (double offsetX, double offsetY) ResolveCircuitNoteOffset(
        CircuitNote note,
        double noteLat, double noteLon,
        List<CornerDefinition> namedCorners,
        bool haveCentroid, double centroidLat, double centroidLon)
    {
        // A saved label position takes priority. Both points are projected to UI pixels and their
        // difference is the offset, so the bubble returns to the same geographic spot at any zoom.
        // Example: a note at pixel (200, 150) and a label at (260, 110) give (60, -40).
        if (note.LabelLat is double labelLat && note.LabelLon is double labelLon)
        {
            var srv = IServiceHelper.GetService<IMapUIService>();
            var notePx = srv.ConvertGeodeticToUIPosition(ToMapGeodetic(noteLat, noteLon));
            var labelPx = srv.ConvertGeodeticToUIPosition(ToMapGeodetic(labelLat, labelLon));
            return (labelPx.Item1 - notePx.Item1, labelPx.Item2 - notePx.Item2);
        }

        // Otherwise the bubble is pushed to the outer side of the nearest named corner, using that
        // corner's entry-to-exit vector as the track direction.
        if (haveCentroid && namedCorners.Count > 0)
        {
            // Squared distance in raw minutes, without cos(lat) scaling, picks the corner whose
            // midpoint is closest; the square root is not needed for ranking.
            var nearest = namedCorners.MinBy(c =>
            {
                var dLat = noteLat - (c.EntryLatMinutes + c.ExitLatMinutes) / 2;
                var dLon = noteLon - (c.EntryLonMinutes + c.ExitLonMinutes) / 2;
                return dLat * dLat + dLon * dLon;
            })!;
            var tanLat = nearest.ExitLatMinutes - nearest.EntryLatMinutes;
            var tanLon = nearest.ExitLonMinutes - nearest.EntryLonMinutes;
            return TangentOutwardOffset(noteLat, noteLon, tanLat, tanLon, centroidLat, centroidLon);
        }

        // When no corners are defined, the centroid arrives as (0, 0) and the direction is taken
        // from that point.
        return CornerLabelOutwardOffset(noteLat, noteLon, centroidLat, centroidLon);
    }

    /// <summary>Re-applies a marker's text and offset in place.</summary>
    private static void UpdateCircuitNoteMarkerVisuals(CircuitNoteMarkerOverlay marker, string text, double offsetX, double offsetY)
    {
        // Text is reassigned only when it differs by ordinal comparison; offset and leader end are
        // always refreshed.
        var textChanged = !string.Equals(marker.CurrentText, text, StringComparison.Ordinal);
        marker.CurrentText = text;
        marker.OffsetX = offsetX;
        marker.OffsetY = offsetY;

        if (textChanged && marker.TextBlock is { } tb)
            tb.Text = text;

        // The leader starts at the canvas origin, so its far end is simply the offset.
        if (marker.Leader is { } line)
        {
            line.X2 = offsetX;
            line.Y2 = offsetY;
        }

        // The bubble is re-centred because its offset may have changed.
        if (marker.Label is { } label)
            PositionLeaderDragDropLabel(marker, label);
    }

    private static void PositionLeaderDragDropLabel(CircuitNoteMarkerOverlay marker, Border label)
    {
        // Measuring against unlimited space yields the bubble's natural size, with text wrapping
        // at its 200-pixel MaxWidth, before it is centred on the offset. Example: a 120 by 40
        // bubble at offset (80, 0) gets Left 20 and Top -20.
        label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var measuredWidth = label.DesiredSize.Width;
        var measuredHeight = label.DesiredSize.Height;
        Canvas.SetLeft(label, marker.OffsetX - measuredWidth / 2);
        Canvas.SetTop(label, marker.OffsetY - measuredHeight / 2);
    }

    /// <summary>
    /// Builds the canvas-rooted marker: leader line from (0,0), draggable bubble centred at the offset.
    /// </summary>
    private object BuildCircuitNoteMarkerControl(CircuitNoteMarkerOverlay marker)
    {
        var nameFont = IServiceHelper.GetService<IMainViewModel>().FontSize;
        // The note body is one unit smaller than the header but never below 1; a header of 12
        // gives 11.
        var noteFont = Math.Max(1, nameFont - 1);
        // Leader line and bubble are direct children of one canvas; the leader starts at the
        // canvas origin and the bubble is positioned via Canvas.SetLeft/Top.
        var leader = new Line
        {
            X1 = 0,
            Y1 = 0,
            X2 = marker.OffsetX,
            Y2 = marker.OffsetY,
            StrokeThickness = 1d,
        };
        ApplyLeaderStrokeService(leader, Shape.StrokeProperty);

        var noteNameBlock = new TextBlock
        {
            Text = marker.Id,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Left,
            HorizontalAlignment = HorizontalAlignment.Left,
            Foreground = NoteNameBrush,
            FontWeight = FontWeights.Bold,
            FontSize = nameFont,
            MaxWidth = 200,
        };
        var noteTextBlock = new TextBlock
        {
            Text = marker.CurrentText,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Left,
            HorizontalAlignment = HorizontalAlignment.Left,
            Foreground = NoteTextBrush,
            FontWeight = FontWeights.Normal,
            FontSize = noteFont,
            MaxWidth = 200,
        };
        var noteArrow = new TextBlock
        {
            Text = "→",
            Foreground = NoteNameBrush,
            FontWeight = FontWeights.Bold,
            FontSize = nameFont,
            Margin = new Thickness(4, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var noteBlobImage = new Image
        {
            Width = 14,
            Height = 14,
            Stretch = Stretch.Uniform,
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed,
        };
        // With LastChildFill off, the name and arrow pack to the left and the blob image docks to
        // the right without being stretched.
        DockPanel.SetDock(noteNameBlock, Dock.Left);
        DockPanel.SetDock(noteArrow, Dock.Left);
        DockPanel.SetDock(noteBlobImage, Dock.Right);
        var noteLabelContent = new DockPanel
        {
            LastChildFill = false,
        };
        noteLabelContent.Children.Add(noteNameBlock);
        noteLabelContent.Children.Add(noteArrow);
        noteLabelContent.Children.Add(noteBlobImage);
        var stack = new StackPanel { Orientation = Orientation.Vertical };
        stack.Children.Add(noteLabelContent);
        stack.Children.Add(noteTextBlock);
        var bubble = new Border
        {
            Background = NoteRestBrush,
            BorderBrush = NoteBorderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(2),
            Padding = new Thickness(4, 2, 4, 2),
            Cursor = Cursors.Hand,
            Child = stack,
        };

        // The canvas is not clipped, so the leader and bubble, placed away from its origin, stay
        // visible outside its bounds.
        var container = new CircuitNoteMarkerCanvas { ClipToBounds = false };
        container.Children.Add(leader);
        container.Children.Add(bubble);

        // The bubble is centred again once it has loaded into the visual tree.
        bubble.Loaded += (_, _) => PositionLeaderDragDropLabel(marker, bubble);
        bubble.MouseEnter += (_, _) => bubble.Background = NoteRestBrush;
        bubble.MouseLeave += (_, _) => bubble.Background = NoteRestBrush;

        AttachLabelDrag(marker, bubble, container);

        // Storing the element references lets UpdateCircuitNoteMarkerVisuals, SyncCircuitNoteBlob
        // and the drag callbacks change this control in place on later passes.
        marker.Leader = leader;
        marker.TextBlock = noteTextBlock;
        marker.Header = noteNameBlock;
        marker.Arrow = noteArrow;
        marker.Label = bubble;
        marker.BlobImage = noteBlobImage;
        // Applies the severity stored when the marker was created or last updated, since earlier
        // SyncCircuitNoteBlob calls had no image to act on.
        SyncCircuitNoteBlob(marker, marker.Severity);

        return container;
    }

    private static void SyncCircuitNoteBlob(CircuitNoteMarkerOverlay marker, CornerInsightSeverity severity)
    {
        if (marker.BlobImage == null)
            return;

        marker.BlobImage.Source = BlobAmberImage;
        // The image is always the amber blob; severity only decides whether it is visible or
        // collapsed.
        marker.BlobImage.Visibility = ShouldShowCornerBlob(severity) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Wires up dragging of the note bubble; the new label position is saved when the drag ends.
    /// </summary>
    private void AttachLabelDrag(CircuitNoteMarkerOverlay marker, Border bubble, Canvas canvas)
    {
        // The drag helper reads and writes the offset through these delegates and keeps IsDragging
        // on the marker. One delegate persists the dropped position through SaveLabelOffset;
        // another marks insights dirty and sends MapOverlayChanged.
        DragBubbleAndUpdateLeader(
            new DraggableBallParameters(bubble, canvas,
                () => marker.OffsetX,
                () => marker.OffsetY,
                (newOffsetX, newOffsetY) =>
                {
                    // Each move updates the stored offset, the leader's far end and the bubble's
                    // centre together, the same steps as UpdateCircuitNoteMarkerVisuals.
                    marker.OffsetX = newOffsetX;
                    marker.OffsetY = newOffsetY;
                    if (marker.Leader is { } line)
                    {
                        line.X2 = newOffsetX;
                        line.Y2 = newOffsetY;
                    }
                    if (marker.Label is { } lbl)
                        PositionLeaderDragDropLabel(marker, lbl);
                },
                () => marker.IsDragging,
                b => marker.IsDragging = b,
                () => SaveLabelOffset(marker),
                () =>
                {
                    IServiceHelper.GetService<IInsightsService>().MarkDirty();
                    IServiceHelper.GetService<IMessengerService>().Send(new MapOverlayChanged());
                }));
    }

    private void SaveLabelOffset(CircuitNoteMarkerOverlay marker)
    {
        // The session and note are looked up again by key and Id; if either has gone, the drop is
        // not saved.
        var session = this.tq.SessionModels.FirstOrDefault(x => x.Key == marker.SessionKey);
        if (session?.CircuitNotes == null) return;
        var idx = session.CircuitNotes.FindIndex(n => n.Id == marker.Id);
        if (idx < 0) return;

        // Convert the bubble's drop position into the label's geodetic anchor.
        var dragCanvas = marker.Label?.Parent as Visual;
        // The marker canvas is walked up to the map control; if the bubble has no parent canvas or
        // no map control is found, nothing is saved.
        var gMapControl = FindGMapControlParent(dragCanvas);
        var uiElement = dragCanvas as UIElement;
        if (gMapControl == null || uiElement == null) return;
        // The offset is a point in the canvas's own coordinates, so it is translated into the map
        // control's space before being turned into latitude and longitude.
        var screen = uiElement.TranslatePoint(new Point(marker.OffsetX, marker.OffsetY), gMapControl);
        var labelGeo = IServiceHelper.GetService<IMapUIService>().ConvertUIPositionToGeodetic(screen.X, screen.Y);
        // Rounding to four decimals of a minute keeps the saved position to about 0.2 m of
        // latitude.
        var labelLat = Math.Round(Maths.RadiansToMinutes(labelGeo.Latitude), 4);
        var labelLon = Math.Round(Maths.RadiansToMinutes(labelGeo.Longitude), 4);
        // The note at its index is replaced by a with-copy carrying the new label position, and
        // then the whole list is written to file.
        session.CircuitNotes[idx] = session.CircuitNotes[idx] with { LabelLat = labelLat, LabelLon = labelLon };
        IServiceHelper.GetService<IFileService>().SaveCircuitNotes(session.Key, session.CircuitNotes);
    }

    /// <summary>Builds a Geodetic from latitude and longitude given in minutes.</summary>
    private static Geodetic ToMapGeodetic(double latMinutes, double lonMinutes)
        => new(Maths.MinutesToRadians(latMinutes), Maths.MinutesToRadians(lonMinutes), 0);

    /// <summary>Walks up the visual tree looking for the enclosing GMapControl by type name.</summary>
    private static FrameworkElement? FindGMapControlParent(DependencyObject? start)
    {
        // Starting from the element itself, each visual parent is checked up to the root, whose
        // parent is null.
        for (DependencyObject? d = start; d != null; d = VisualTreeHelper.GetParent(d))
        {
            // Matching by type name means a type with any other name, including a subclass, is not
            // found.
            if (d.GetType().Name == "GMapControl" && d is FrameworkElement fe)
                return fe;
        }
        return null;
    }

    // Releases the map's box-zoom overlay: a selection in progress is cancelled,
    // otherwise the pending drag is cancelled.
    private static void CancelBoxZoomOverlayMouseCaptureRetain(FrameworkElement gMapControl)
    {
        // The overlay is searched among the map control's siblings and their descendants, starting
        // from its parent.
        var parent = VisualTreeHelper.GetParent(gMapControl);
        if (parent == null) return;
        var overlay = FindVisualChildByTypeName(parent, "BoxZoomOverlay");
        if (overlay == null) return;

        // The overlay's members are reached by reflection and by name; any that are absent are
        // skipped without error.
        var type = overlay.GetType();
        if (type.GetProperty("IsDragging")?.GetValue(overlay) is true)
        {
            type.GetMethod("CancelSelection")?.Invoke(overlay, null);
            return;
        }

        type.GetMethod("CancelPotentialDrag")?.Invoke(overlay, null);
    }

    private static DependencyObject? FindVisualChildByTypeName(DependencyObject root, string typeName)
    {
        // The search is depth-first and pre-order, and returns the first match, which may be root
        // itself.
        if (root.GetType().Name == typeName) return root;
        var childrenCount = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < childrenCount; i++)
        {
            var child = FindVisualChildByTypeName(VisualTreeHelper.GetChild(root, i), typeName);
            if (child != null) return child;
        }
        return null;
    }
}
