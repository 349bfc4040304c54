/*
 * Renders a lap's track on a canvas by fitting the lat/lon extent (in minutes) of the outline, or
 * of the racing line when there is no outline, into the control at one ground scale on both axes.
 * It then draws the outline, a racing line coloured through 32 red-to-green pens by a normalised
 * per-point value, a checkered start/finish strip, and leader lines to the corner boxes. Corner
 * boxes are real child controls that are rebuilt whenever Corners or CornerLabelDisplay changes.
 * Each arrange pass refits the projection, seeds every box at its saved lat/lon or pushed outward
 * past its entry point, separates overlapping boxes and clamps them to the map. Rendering reads
 * the box positions set during arrange, so arrange must run first. Dragging a box writes its new
 * centre back to its corner as lat/lon, which pins it in later passes; a completed drag or a note
 * edit raises CornerChanged.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using Melmevo.DataSource;
using Point = System.Windows.Point;

namespace CircuitToolsV3.Implementations.Controls;

/// <summary>
/// Vector plot of a track geometry: the centre-line outline, an optional colour-shaded racing
/// line, and draggable corner callout boxes joined to their entry points by leader lines.
/// Lat/lon (minutes) are projected with an affine fit into the control.
/// </summary>
/// <remarks>
/// Callouts are native WPF controls (<see cref="TrackReportCalloutBox"/>) positioned on the
/// <see cref="Canvas"/> by attached properties. Auto-placement and the overlap resolution are
/// done here: each box is placed beyond its corner, then overlapping pairs are pushed apart.
/// </remarks>
public class TrackReportMap : Canvas
{
    /// <summary>
    /// Feeds the projection's bounds as well as being drawn, so a new outline re-runs arrange and
    /// moves the callouts too. Points are held as (longitude, negated latitude) in minutes, and
    /// both DrawOutline and GetBoundsOutline undo the negation.
    /// </summary>
    public static readonly DependencyProperty TrackOutlineProperty = DependencyProperty.Register(
        nameof(TrackOutline),
        typeof(IList<Point>),
        typeof(TrackReportMap),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Supplies the bounds only when the outline has fewer than two points; its points are
    /// projected directly, without the negation the outline needs.
    /// </summary>
    public static readonly DependencyProperty RacingLineProperty = DependencyProperty.Register(
        nameof(RacingLine),
        typeof(IList<TrackMapPoint>),
        typeof(TrackReportMap),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Optional per-point colouring values, matched to RacingLine by index; when null or empty,
    /// each point's LongAcc is used instead. Only render is affected because these values never
    /// change the bounds.
    /// </summary>
    public static readonly DependencyProperty RacingLineValuesProperty = DependencyProperty.Register(
        nameof(RacingLineValues),
        typeof(IList<double>),
        typeof(TrackReportMap),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Reverses the colour scale, so the lowest value is drawn green and the highest red.
    /// </summary>
    public static readonly DependencyProperty FlipColoursProperty = DependencyProperty.Register(
        nameof(FlipColours),
        typeof(bool),
        typeof(TrackReportMap),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ShowRacingLineProperty = DependencyProperty.Register(
        nameof(ShowRacingLine),
        typeof(bool),
        typeof(TrackReportMap),
        new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// The callback rebuilds the boxes only when a different list is assigned; adding to or
    /// removing from the same list instance raises no property change.
    /// </summary>
    public static readonly DependencyProperty CornersProperty = DependencyProperty.Register(
        nameof(Corners),
        typeof(IList<TrackReportCorner>),
        typeof(TrackReportMap),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender, OnCornersChanged));

    /// <summary>
    /// The session's start/finish gate, when the source log defines one. Drawn as a checkered
    /// strip across the track, oriented from the gate's arm. Null (the default) draws nothing.
    /// </summary>
    public static readonly DependencyProperty StartFinishProperty = DependencyProperty.Register(
        nameof(StartFinish),
        typeof(Melmevo.DataSource.SplitPoint),
        typeof(TrackReportMap),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// All shows every corner, WithNotes only corners with a non-blank note, and None no boxes; any
    /// change rebuilds the boxes.
    /// </summary>
    public static readonly DependencyProperty CornerLabelDisplayProperty = DependencyProperty.Register(
        nameof(CornerLabelDisplay),
        typeof(CornerLabelDisplay),
        typeof(TrackReportMap),
        new FrameworkPropertyMetadata(CornerLabelDisplay.All, FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender, OnVisualChanged));

    private const double CalloutWidth = 140;
    /// <summary>
    /// Pixel margin kept clear on every side of the projected track; callouts pushed outward beyond
    /// the track usually land in it.
    /// </summary>
    private const double Padding = 80;
    /// <summary>
    /// Minimum gap in pixels that overlap resolution tries to keep between boxes.
    /// </summary>
    private const double CalloutSpacing = 16;
    /// <summary>
    /// How far a label sits beyond its entry point, as a fraction of the map's larger lat/lon span.
    /// </summary>
    private const double LabelOutwardFraction = 0.12;
    /// <summary>
    /// Caps the overlap passes, so a dense cluster stops after this many passes even if some pairs
    /// still overlap.
    /// </summary>
    private const int MaxRelaxIterations = 12;
    /// <summary>
    /// Number of discrete colours on the red-to-green scale; segments snap to the nearest one so
    /// that pens can be built once and shared.
    /// </summary>
    private const int ColourBucketCount = 32;

    /// <summary>One box's settled layout: its measured rectangle and whether it keeps its own position.</summary>
    private record struct CalloutLayout(TrackReportCalloutBox Box, Rect Rect, bool IsFixed);

    public IList<Point> TrackOutline
    {
        get => (IList<Point>)GetValue(TrackOutlineProperty);
        set => SetValue(TrackOutlineProperty, value);
    }

    public IList<TrackMapPoint> RacingLine
    {
        get => (IList<TrackMapPoint>)GetValue(RacingLineProperty);
        set => SetValue(RacingLineProperty, value);
    }

    public IList<double> RacingLineValues
    {
        get => (IList<double>)GetValue(RacingLineValuesProperty);
        set => SetValue(RacingLineValuesProperty, value);
    }

    public bool FlipColours
    {
        get => (bool)GetValue(FlipColoursProperty);
        set => SetValue(FlipColoursProperty, value);
    }

    public bool ShowRacingLine
    {
        get => (bool)GetValue(ShowRacingLineProperty);
        set => SetValue(ShowRacingLineProperty, value);
    }

    public IList<TrackReportCorner> Corners
    {
        get => (IList<TrackReportCorner>)GetValue(CornersProperty);
        set => SetValue(CornersProperty, value);
    }

    public SplitPoint StartFinish
    {
        get => (SplitPoint)GetValue(StartFinishProperty);
        set => SetValue(StartFinishProperty, value);
    }

    public CornerLabelDisplay CornerLabelDisplay
    {
        get => (CornerLabelDisplay)GetValue(CornerLabelDisplayProperty);
        set => SetValue(CornerLabelDisplayProperty, value);
    }

    /// <summary>
    /// Raised after a user edit to the corner layout (a callout dragged, or a note changed).
    /// Auto-placement also moves callouts, but deliberately raises nothing.
    /// </summary>
    public event EventHandler CornerChanged;

    /// <summary>
    /// Boxes currently shown, keyed by corner instance; a corner filtered out by CornerLabelDisplay
    /// has no entry here and so gets no placement and no leader line.
    /// </summary>
    private readonly Dictionary<TrackReportCorner, TrackReportCalloutBox> callouts = new();

    /// <summary>
    /// Projection state written by UpdateProjection and read by Project, Unproject and
    /// CornerLabelCenter; it is valid only while hasProjection is true.
    /// </summary>
    private double minLat, maxLat, minLon, maxLon;
    private double offsetX, offsetY, scale;
    private double lonAspect = 1;
    private bool hasProjection;

    public TrackReportMap()
    {
        // Boxes dragged or clamped near an edge, and drawing that extends past the control, are
        // cut off at its bounds.
        ClipToBounds = true;
        Focusable = true;
        // A transparent background rather than a null one makes the empty canvas area hit-testable
        // for mouse input.
        Background = Brushes.Transparent;
    }

    /// <summary>
    /// Both property callbacks funnel into the same rebuild.
    /// </summary>
    private static void OnCornersChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is TrackReportMap map)
            map.OnVisualChanged();
    }

    private static void OnVisualChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is TrackReportMap map)
            map.OnVisualChanged();
    }

    /// <summary>
    /// Rebuilds the callout hierarchy from <see cref="Corners"/> / <see cref="CornerLabelDisplay"/>:
    /// tears down the previous children, then creates, configures and adds one
    /// <see cref="TrackReportCalloutBox"/> per corner that should be shown. No geometry work
    /// happens here — placement is owned by <see cref="ArrangeOverride"/>.
    /// </summary>
    private void OnVisualChanged()
    {
        // Handlers are detached before a box is dropped, so a discarded box cannot keep raising
        // drag or note events into this map.
        foreach (var box in callouts.Values)
        {
            box.Dragged -= OnCalloutDragged;
            box.DragCompleted -= OnCalloutDragCompleted;
            box.NoteChanged -= OnCalloutNoteChanged;
            Children.Remove(box);
        }
        callouts.Clear();

        var corners = Corners;
        if (corners == null)
            return;

        var display = CornerLabelDisplay;
        // With None, every box has already been removed above, so only a re-arrange is needed.
        if (display == CornerLabelDisplay.None)
        {
            InvalidateArrange();
            return;
        }

        foreach (var corner in corners)
        {
            // Under WithNotes, a note that is only whitespace counts as no note.
            if (display == CornerLabelDisplay.WithNotes && string.IsNullOrWhiteSpace(corner.Note))
                continue;

            var box = new TrackReportCalloutBox();
            box.SetCorner(corner);
            box.Dragged += OnCalloutDragged;
            box.DragCompleted += OnCalloutDragCompleted;
            box.NoteChanged += OnCalloutNoteChanged;
            // The key is the corner object itself, so ArrangeCallouts and DrawCalloutLeaders find
            // boxes through the same instances held in Corners.
            callouts[corner] = box;
            Children.Add(box);
        }

        // Placement waits for the next layout pass, because box sizes and the projection are only
        // known then.
        InvalidateArrange();
    }

    /// <summary>
    /// Positions every callout box: computes the projection, measures each box's desired size,
    /// places dragged callouts at their saved position and the rest beyond their corner, and
    /// finally runs the overlap-resolution pass.
    /// </summary>
    protected override Size ArrangeOverride(Size arrangeSize)
    {
        // The projection depends on the arrange size, so it is refitted on every arrange before
        // any box is placed.
        UpdateProjection(arrangeSize.Width, arrangeSize.Height);
        ArrangeCallouts();
        // Canvas arranges each child at its Left/Top attached values, so ArrangeCallouts must set
        // them before the base call runs.
        return base.ArrangeOverride(arrangeSize);
    }

    private void ArrangeCallouts()
    {
        if (!hasProjection)
            return;
        var corners = Corners;
        if (corners == null)
            return;

        // Because offsetX is the padding plus half the unused width, this sum equals the arrange
        // width: with offsetX 196.8 and a projected width of 406.4, 2 × 196.8 + 406.4 = 800. The
        // height works out the same way.
        double extentWidth = scale > 0 ? offsetX * 2 + (maxLon - minLon) * scale * lonAspect : 0;
        double extentHeight = scale > 0 ? offsetY * 2 + (maxLat - minLat) * scale : 0;

        var entries = new List<CalloutLayout>(corners.Count);
        foreach (var corner in corners)
        {
            if (!callouts.TryGetValue(corner, out var box))
                continue;

            // Measuring with unbounded space gives the box's natural size, which becomes the
            // rectangle used for overlap tests and for the leader line's end.
            box.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double width = box.DesiredSize.Width;
            double height = box.DesiredSize.Height;

            var center = CornerLabelCenter(corner);
            var rect = new Rect(center.X - width / 2, center.Y - height / 2, width, height);
            // A box with a saved position is pinned: overlap resolution moves only the boxes
            // around it, never the box itself.
            bool isFixed = corner.LabelLat.HasValue && corner.LabelLon.HasValue;
            entries.Add(new CalloutLayout(box, rect, isFixed));
        }

        ResolveOverlaps(entries);

        // Keep every box inside the map extent: a corner on the course perimeter would otherwise
        // have its label pushed off the chart. Clamping can undo the pair separation, so it runs after.
        for (int i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            // Math.Max keeps the upper bound at 0 or above, because Math.Clamp throws when its
            // minimum exceeds its maximum, as it would for a box wider than the map; such a box is
            // placed at 0.
            double left = Math.Clamp(entry.Rect.Left, 0, Math.Max(0, extentWidth - entry.Rect.Width));
            double top = Math.Clamp(entry.Rect.Top, 0, Math.Max(0, extentHeight - entry.Rect.Height));
            Canvas.SetLeft(entry.Box, left);
            Canvas.SetTop(entry.Box, top);
        }
    }

    /// <summary>
    /// Repeatedly pushes apart any pair of callouts whose padded bounding boxes overlap, until no
    /// pair moves or <see cref="MaxRelaxIterations"/> passes. Boxes with a saved position are
    /// pinned in place; in a mixed pair only the other box moves, and two pinned boxes are left alone.
    /// </summary>
    private static void ResolveOverlaps(List<CalloutLayout> entries)
    {
        for (int iteration = 0; iteration < MaxRelaxIterations; iteration++)
        {
            bool moved = false;
            for (int i = 0; i < entries.Count; i++)
            {
                for (int j = i + 1; j < entries.Count; j++)
                {
                    var a = entries[i];
                    var b = entries[j];
                    // Two pinned boxes keep their saved positions even when they overlap.
                    if (a.IsFixed && b.IsFixed)
                        continue;

                    // Only one rectangle is inflated, so a pair counts as overlapping once the gap
                    // between them falls below CalloutSpacing.
                    var aPadded = Rect.Inflate(a.Rect, CalloutSpacing, CalloutSpacing);
                    if (!aPadded.IntersectsWith(b.Rect))
                        continue;

                    double aCenterX = a.Rect.Left + a.Rect.Width / 2;
                    double aCenterY = a.Rect.Top + a.Rect.Height / 2;
                    double bCenterX = b.Rect.Left + b.Rect.Width / 2;
                    double bCenterY = b.Rect.Top + b.Rect.Height / 2;
                    double dirX = bCenterX - aCenterX;
                    double dirY = bCenterY - aCenterY;
                    double length = Math.Sqrt(dirX * dirX + dirY * dirY);
                    // Coincident centres give no direction, so the pair is split along +X and the
                    // division by zero is avoided.
                    if (length < 1e-6)
                    {
                        dirX = 1;
                        dirY = 0;
                        length = 1;
                    }

                    // Each axis's shortfall between the current centre distance and the distance
                    // at which the boxes plus spacing would just touch. For example, two 100×40
                    // boxes with centres 30 px apart horizontally give requiredX = 100 + 16 − 30 =
                    // 86 and requiredY = 40 + 16 − 0 = 56.
                    double requiredX = (a.Rect.Width + b.Rect.Width) / 2 + CalloutSpacing - Math.Abs(dirX);
                    double requiredY = (a.Rect.Height + b.Rect.Height) / 2 + CalloutSpacing - Math.Abs(dirY);
                    // The smaller shortfall is pushed along the centre-to-centre direction. In the
                    // example the pair moves 56 px apart along X and ends 86 px apart, still short
                    // of 116, so a later pass pushes them again.
                    double pushDistance = Math.Min(requiredX, requiredY);
                    // Reached when the padded rectangles only share an edge, because
                    // IntersectsWith counts touching as intersecting.
                    if (pushDistance <= 0)
                        continue;

                    double pushX = dirX / length * pushDistance;
                    double pushY = dirY / length * pushDistance;
                    var newA = a.Rect;
                    var newB = b.Rect;
                    // In a mixed pair the free box takes the whole push; otherwise each box takes
                    // half, in opposite directions.
                    if (a.IsFixed)
                    {
                        newB.Offset(pushX, pushY);
                    }
                    else if (b.IsFixed)
                    {
                        newA.Offset(-pushX, -pushY);
                    }
                    else
                    {
                        newA.Offset(-pushX / 2, -pushY / 2);
                        newB.Offset(pushX / 2, pushY / 2);
                    }
                    // The record structs are values, so the moved copies must be written back for
                    // later pairs and passes to see them.
                    entries[i] = a with { Rect = newA };
                    entries[j] = b with { Rect = newB };
                    moved = true;
                }
            }
            // A pass with no push means every movable pair is already apart, so further passes
            // would change nothing.
            if (!moved)
                break;
        }
    }

    /// <summary>
    /// Refits against the current rendered size; OnRender uses it when no arrange pass has produced
    /// a projection yet.
    /// </summary>
    private bool UpdateProjection()
    {
        return UpdateProjection(ActualWidth, ActualHeight);
    }

    private bool UpdateProjection(double w, double h)
    {
        // With no area to draw into, as before the first layout, there is no projection, and
        // callers then draw and place nothing.
        if (w <= 0 || h <= 0)
        {
            hasProjection = false;
            return false;
        }
        var outline = TrackOutline;
        var racing = RacingLine;
        // When both sources have fewer than two points, there is no extent to fit.
        if ((outline == null || outline.Count < 2) && (racing == null || racing.Count < 2))
        {
            hasProjection = false;
            return false;
        }
        // Bounds come from the centre-line outline, falling back to the racing line when there
        // is no outline.
        if (outline is { Count: > 1 })
            GetBoundsOutline(outline, out minLat, out maxLat, out minLon, out maxLon);
        else
            GetBounds(racing, out minLat, out maxLat, out minLon, out maxLon);

        double latSpan = maxLat - minLat;
        double lonSpan = maxLon - minLon;
        // A single repeated point has no extent on either axis. A line along one axis only still
        // fits, because the zero-span axis gets a MaxValue scale and the other axis decides.
        if (latSpan < 1e-9 && lonSpan < 1e-9)
        {
            hasProjection = false;
            return false;
        }

        // A minute of longitude is only cos(latitude) as wide as a minute of latitude, so the
        // east-west span is scaled by that factor to keep both axes at the same ground scale.
        double referenceLatitude = (minLat + maxLat) / 2;
        // Latitude is in minutes, so dividing by 180 × 60 rather than 180 converts it to radians.
        // For example, a mid-latitude of 3120 minutes gives cos ≈ 0.616.
        lonAspect = Math.Cos(referenceLatitude * Math.PI / (180 * 60));
        double metresEastWest = lonSpan * lonAspect;

        // The margin shrinks on a control too small for the full padding, so the fit area never
        // goes negative.
        double padding = Math.Min(Padding, Math.Min(w, h) / 4);
        double availWidth = w - padding * 2;
        double availHeight = h - padding * 2;

        double scaleByHeight = latSpan > 0 ? availHeight / latSpan : double.MaxValue;
        double scaleByWidth = metresEastWest > 0 ? availWidth / metresEastWest : double.MaxValue;
        // The smaller fit wins, so the track fits both ways. An 800×600 control leaves 640×440; a
        // 2-minute latitude span and a 3-minute longitude span (1.847 after the 0.616 factor) give
        // 220 by height and about 346.5 by width, so the scale is 220.
        scale = Math.Min(scaleByHeight, scaleByWidth);

        // Leftover space is split evenly to centre the track: in the example, offsetX = 80 + (640
        // − 406.4) / 2 ≈ 196.8 and offsetY = 80.
        offsetX = padding + (availWidth - metresEastWest * scale) / 2;
        offsetY = padding + (availHeight - latSpan * scale) / 2;
        hasProjection = true;
        return true;
    }

    private Point Project(double lon, double lat)
    {
        // North-up screen convention: larger latitude is higher up the canvas, hence the
        // (maxLat - lat) term rather than (lat - minLat). Longitude gets the cos() correction
        // on top of the shared scale.
        return new Point(
            offsetX + (lon - minLon) * scale * lonAspect,
            offsetY + (maxLat - lat) * scale);
    }

    /// <summary>
    /// Inverse of <see cref="Project"/>: screen-space point back to lat/lon, used to persist a
    /// user-dragged label position.
    /// </summary>
    private (double Lon, double Lat) Unproject(double x, double y)
    {
        // Reverses each step of Project. Positions are therefore stored as lat/lon rather than
        // pixels, so a saved label stays at the same ground point when the control is resized and
        // reprojects with it.
        return (
            (x - offsetX) / (scale * lonAspect) + minLon,
            maxLat - (y - offsetY) / scale);
    }

    /// <summary>
    /// Where this corner's callout box is centred: its user-dragged <see cref="TrackReportCorner.LabelLat"/>
    /// / <see cref="TrackReportCorner.LabelLon"/> position when one is persisted, otherwise a point
    /// pushed outward from the map's centre past the corner's entry point, by a fixed fraction of
    /// the map's longer span.
    /// </summary>
    private Point CornerLabelCenter(TrackReportCorner corner)
    {
        // A saved position is returned as is; the outward push applies only to boxes that have
        // never been dragged.
        if (corner.LabelLat is double savedLat && corner.LabelLon is double savedLon)
            return Project(savedLon, savedLat);

        double centroidLon = (minLon + maxLon) / 2;
        double centroidLat = (minLat + maxLat) / 2;
        // The direction runs from the bounds' centre to the entry point, in raw minutes, so the
        // labels fan outward around the track.
        double dirLon = corner.EntryLonMinutes - centroidLon;
        double dirLat = corner.EntryLatMinutes - centroidLat;
        double dirLength = Math.Sqrt(dirLon * dirLon + dirLat * dirLat);
        if (dirLength < 1e-9)
        {
            // Degenerate: the entry point sits exactly on the centre — push the label east
            // instead of dividing by zero.
            dirLon = 1;
            dirLength = 1;
        }

        // Measured in minutes rather than screen pixels so the label sits a fixed distance
        // beyond the entry point regardless of the projection's scale.
        double pushDistance = Math.Max(maxLat - minLat, maxLon - minLon) * LabelOutwardFraction;
        // Example: bounds of 0–2 minutes latitude and 0–3 longitude give a centre of (1.5, 1) and
        // a push of 3 × 0.12 = 0.36. An entry at longitude 3, latitude 1 points due east, so the
        // label centre lands at longitude 3.36, latitude 1.
        double labelLon = corner.EntryLonMinutes + (dirLon / dirLength) * pushDistance;
        double labelLat = corner.EntryLatMinutes + (dirLat / dirLength) * pushDistance;
        return Project(labelLon, labelLat);
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // Arrange normally sets the projection first; this retries only when it has not, and skips
        // all drawing when no fit is possible.
        if (!hasProjection && !UpdateProjection())
            return;

        // The draw order sets the stacking: the racing line over the outline, then the
        // start/finish strip, then the leaders. The callout boxes are children, so they appear
        // above everything drawn here.
        DrawOutline(dc, TrackOutline);
        if (ShowRacingLine)
            DrawRacingLine(dc, RacingLine);
        DrawStartFinish(dc, StartFinish);
        DrawCalloutLeaders(dc);
    }

    /// <summary>
    /// Draws a checkered strip at the gate's position, rotated to the direction from the gate's
    /// arm end to its centre. Cells alternate black/white, ten along and two across.
    /// </summary>
    private void DrawStartFinish(DrawingContext dc, SplitPoint splitPoint)
    {
        if (splitPoint == null)
            return;

        // The gate centre and its arm end both come from the split point in minutes and pass
        // through the map's projection.
        var centre = Project(splitPoint.LongitudeMinutes, splitPoint.LatitudeMinutes);
        var armEnd = Project(splitPoint.LongitudeMinutesMinus10, splitPoint.LatitudeMinutesMinus10);
        double armDx = centre.X - armEnd.X;
        double armDy = centre.Y - armEnd.Y;
        if (Math.Sqrt(armDx * armDx + armDy * armDy) < 1e-6)
            return; // degenerate (no usable arm) — draw nothing

        // Screen heading measured clockwise from up (screen-up is -Y), in degrees.
        double rotationDegrees = Math.Atan2(armDx, -armDy) * 180 / Math.PI;

        // Atan2(dx, −dy) is 0 when the arm points up the screen and 90 when it points right. The
        // unrotated strip runs along X, so it always lies across the arm; for example, an arm
        // pointing right turns the strip 90° to vertical.
        dc.PushTransform(new RotateTransform(rotationDegrees, centre.X, centre.Y));
        try
        {
            const int cells = 10;
            const double cellSize = 4;
            double startX = centre.X - cells * cellSize / 2;
            for (int row = 0; row < 2; row++)
            {
                // Rows start one cell above the centre, so the 40×8 px strip is centred on the
                // gate.
                double y = centre.Y - cellSize + row * cellSize;
                for (int i = 0; i < cells; i++)
                {
                    // Adding the row index shifts the pattern by one cell between the two rows,
                    // which forms the checkerboard.
                    var brush = (i + row) % 2 == 0 ? Brushes.Black : Brushes.White;
                    dc.DrawRectangle(brush, null, new Rect(startX + i * cellSize, y, cellSize, cellSize));
                }
            }
        }
        finally
        {
            // Popping in finally keeps the transform stack balanced even if a draw call throws, so
            // later drawing is not rotated.
            dc.Pop();
        }
    }

    private void DrawOutline(DrawingContext dc, IList<Point> outline)
    {
        if (outline == null || outline.Count <= 1)
            return;
        // A frozen pen can no longer change, so WPF does not need to track it for changes.
        var pen = new Pen(Brushes.DimGray, 1.5);
        pen.Freeze();
        for (int i = 0; i < outline.Count - 1; i++)
        {
            // Outline points are (lon, -lat): the latitude is negated back before projecting.
            dc.DrawLine(pen, Project(outline[i].X, -outline[i].Y), Project(outline[i + 1].X, -outline[i + 1].Y));
        }
    }

    private static Pen[] BuildSegmentPens()
    {
        var pens = new Pen[ColourBucketCount];
        for (int i = 0; i < ColourBucketCount; i++)
        {
            // Bucket i gets hue i / 31 × 120: bucket 0 is red, bucket 31 is green, and the middle
            // buckets pass through yellow near hue 60.
            var color = HueToColor(i / (double)(ColourBucketCount - 1) * 120.0); // red (0) .. green (120)
            var pen = new Pen(new SolidColorBrush(color), 3)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round
            };
            pen.Freeze();
            pens[i] = pen;
        }
        return pens;
    }

    /// <summary>
    /// Rounds to the nearest of the 32 pens after clamping, so values outside the range found in
    /// DrawRacingLine still get an end colour. For example, 0.75 × 31 = 23.25 gives pen 23.
    /// </summary>
    private static int Bucket(double normalised) => (int)Math.Round(Math.Clamp(normalised, 0, 1) * 31);

    private static double Normalise(double value, double minVal, double maxVal, bool flip)
    {
        // A NaN value is coloured as the minimum, which is the red end unless the colours are
        // flipped.
        if (double.IsNaN(value))
            value = minVal;
        double span = maxVal - minVal;
        // A flat series has zero span and is drawn in the middle colour: 0.5 × 31 = 15.5 rounds to
        // pen 16.
        double normalised = span > 0 ? (value - minVal) / span : 0.5;
        if (flip)
            normalised = 1.0 - normalised;
        return normalised;
    }

    private static Color HueToColor(double hue)
    {
        // Hue-wheel conversion at a fixed 0.85 intensity. Hue 0 gives (0.85, 0, 0); hue 60 gives
        // (0.85, 0.85, 0); hue 120 falls in the third arm with x = 0, giving (0, 0.85, 0). The
        // byte cast truncates 0.85 × 255 to 216.
        double x = 0.85 * (1 - Math.Abs((hue / 60.0) % 2 - 1));
        var (r, g, b) = hue switch
        {
            < 60 => (0.85, x, 0d),
            < 120 => (x, 0.85, 0d),
            < 180 => (0d, 0.85, x),
            < 240 => (0d, x, 0.85),
            _ => (x, 0d, 0.85)
        };
        return Color.FromRgb((byte)((r + 0) * 255), (byte)((g + 0) * 255), (byte)((b + 0) * 255));
    }

    /// <summary>
    /// Precomputed frozen pens, one per colour bucket, from red to green.
    /// </summary>
    private static readonly Pen[] SegmentPens = BuildSegmentPens();

    private void DrawRacingLine(DrawingContext dc, IList<TrackMapPoint> racing)
    {
        if (racing == null || racing.Count <= 1)
            return;
        // The colouring source is the explicit values when any are supplied, and otherwise each
        // racing point's LongAcc.
        var accValues = RacingLineValues;
        bool useAcc = accValues != null && accValues.Count > 0;
        double minVal = double.MaxValue, maxVal = double.MinValue;
        // The range covers only the indices both lists share, so values beyond the end of the
        // racing line are ignored.
        int valueCount = useAcc ? Math.Min(racing.Count, accValues.Count) : racing.Count;
        for (int i = 0; i < valueCount; i++)
        {
            double value = useAcc ? accValues[i] : racing[i].LongAcc;
            if (double.IsNaN(value))
                continue;
            if (value < minVal) minVal = value;
            if (value > maxVal) maxVal = value;
        }
        // If every value is NaN, the range is never set and the racing line is not drawn at all.
        if (minVal == double.MaxValue)
            return;

        bool flip = FlipColours;
        for (int i = 0; i < racing.Count - 1; i++)
        {
            var from = Project(racing[i].Longitude, racing[i].Latitude);
            var to = Project(racing[i + 1].Longitude, racing[i + 1].Latitude);
            // Segment i takes the value at its starting point. Past the end of the supplied values
            // it falls back to LongAcc, which may lie outside the range and is then clamped by
            // Bucket.
            double value = useAcc && i < accValues.Count ? accValues[i] : racing[i].LongAcc;
            double normalised = Normalise(value, minVal, maxVal, flip);
            dc.DrawLine(SegmentPens[Bucket(normalised)], from, to);
        }
    }

    /// <summary>
    /// Draws a leader line from each callout's entry point to the centre of that callout's
    /// <see cref="TrackReportCalloutBox"/>, with a small filled dot at the entry point.
    /// </summary>
    private void DrawCalloutLeaders(DrawingContext dc)
    {
        var corners = Corners;
        if (corners == null)
            return;

        // Leader lines and dots take the text foreground inherited through the visual tree.
        var pen = new Pen((Brush)GetValue(TextElement.ForegroundProperty), 1);
        pen.Freeze();
        var foreground = (Brush)GetValue(TextElement.ForegroundProperty);

        foreach (var corner in corners)
        {
            if (!callouts.TryGetValue(corner, out var box))
                continue;

            var leaderStart = Project(corner.EntryLonMinutes, corner.EntryLatMinutes);
            // Positions come from the last ArrangeCallouts call; a box that has not yet been
            // arranged reports NaN and gets no leader.
            double left = Canvas.GetLeft(box);
            double top = Canvas.GetTop(box);
            if (double.IsNaN(left) || double.IsNaN(top))
                continue;

            // Uses the measured size from arrange rather than ActualWidth, matching the rectangle
            // that was clamped into place.
            var boxRect = new Rect(left, top, box.DesiredSize.Width, box.DesiredSize.Height);
            if (boxRect.IsEmpty)
                continue;

            var leaderEnd = new Point(boxRect.Left + boxRect.Width / 2, boxRect.Top + boxRect.Height / 2);
            dc.DrawLine(pen, leaderStart, leaderEnd);
            dc.DrawEllipse(foreground, null, leaderStart, 2.5, 2.5);
        }
    }

    private void OnCalloutDragged(object sender, Vector delta)
    {
        // Without a corner there is nothing to store the position in, and without a projection the
        // new point cannot be converted back to lat/lon.
        if (sender is not TrackReportCalloutBox { Corner: { } corner })
            return;
        if (!hasProjection)
            return;

        double halfWidth = ((FrameworkElement)sender).ActualWidth / 2;
        double halfHeight = ((FrameworkElement)sender).ActualHeight / 2;
        double shownLeft = Canvas.GetLeft((UIElement)sender);
        double shownTop = Canvas.GetTop((UIElement)sender);
        // The delta is applied to the box's centre: its saved position or, for a box never
        // dragged, the centre where it is currently shown (the automatic centre if not yet placed).
        var current = corner.LabelLat is double lat && corner.LabelLon is double lon
            ? Project(lon, lat)
            : !double.IsNaN(shownLeft) && !double.IsNaN(shownTop)
                ? new Point(shownLeft + halfWidth, shownTop + halfHeight)
                : CornerLabelCenter(corner);
        // Keeps the centre at least half a box from each edge of the control; Math.Max stops
        // Math.Clamp from throwing when the box is larger than the control.
        double newX = Math.Clamp(current.X + delta.X, halfWidth, Math.Max(halfWidth, ActualWidth - halfWidth));
        double newY = Math.Clamp(current.Y + delta.Y, halfHeight, Math.Max(halfHeight, ActualHeight - halfHeight));
        var (newLon, newLat) = Unproject(newX, newY);
        // Storing a position pins the box in every later arrange, and the box follows the ground
        // when the map is refitted.
        corner.LabelLon = newLon;
        corner.LabelLat = newLat;

        // Both calls are needed: arrange moves the box and render redraws its leader.
        // CornerChanged is not raised here but once per gesture, when the drag completes.
        InvalidateArrange();
        InvalidateVisual();
    }

    private void OnCalloutDragCompleted(object sender, EventArgs e)
    {
        // Fires once per finished drag, so listeners save the layout after the gesture rather than
        // on every move.
        CornerChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnCalloutNoteChanged(object sender, EventArgs e)
    {
        // A changed note can resize its box — re-run placement and redraw the leaders.
        ArrangeCallouts();
        // Runs after the immediate re-placement above, so the leader follows the resized box.
        InvalidateVisual();
        CornerChanged?.Invoke(this, EventArgs.Empty);
    }

    private static void GetBounds(IList<TrackMapPoint> racing, out double minLat, out double maxLat, out double minLon, out double maxLon)
    {
        // Seeded with opposite extremes so that the first point sets all four values; unlike the
        // outline's, racing points are used without negation.
        minLat = double.MaxValue;
        maxLat = double.MinValue;
        minLon = double.MaxValue;
        maxLon = double.MinValue;
        foreach (var point in racing)
        {
            if (point.Latitude < minLat) minLat = point.Latitude;
            if (point.Latitude > maxLat) maxLat = point.Latitude;
            if (point.Longitude < minLon) minLon = point.Longitude;
            if (point.Longitude > maxLon) maxLon = point.Longitude;
        }
    }

    /// <summary>Outline bounds in the projected frame — longitude as-is, latitude negated (see <see cref="DrawOutline"/>).</summary>
    private static void GetBoundsOutline(IList<Point> outline, out double minLat, out double maxLat, out double minLon, out double maxLon)
    {
        minLat = double.MaxValue;
        maxLat = double.MinValue;
        minLon = double.MaxValue;
        maxLon = double.MinValue;
        foreach (var point in outline)
        {
            // Negating here matches DrawOutline, so Project maps the outline's own extremes onto
            // the padded edges.
            double lat = -point.Y;
            double lon = point.X;
            if (lat < minLat) minLat = lat;
            if (lat > maxLat) maxLat = lat;
            if (lon < minLon) minLon = lon;
            if (lon > maxLon) maxLon = lon;
        }
    }
}
