/*
 * Draws a list of GPS samples as a chain of short coloured line segments fitted into the element's
 * bounds, with an optional grey outline, corner ticks and a cursor dot on top. OnRender finds the
 * bounding box of the samples, pads it according to zoom, adds the pan, and builds a local
 * ToCanvas mapping that every drawing step shares, which keeps all layers aligned. Mouse handlers
 * only change ZoomLevel and PanOffset, and every property is registered with AffectsRender, so
 * each change leads to a fresh OnRender. Segment colours are quantised into 32 hues and 8 alpha
 * steps, and the frozen pens are cached statically and shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using CircuitToolsV3.Implementations.Classes;

namespace CircuitToolsV3.Implementations.Controls;

public class TrackSectionMap : FrameworkElement
{
    /// <summary>
    /// Samples in drawing order; each segment runs from one entry to the next and takes its colour
    /// and opacity from the first entry of the pair, so fewer than two entries draws only the
    /// background.
    /// </summary>
    public static readonly DependencyProperty TrackPointsProperty =
        DependencyProperty.Register(nameof(TrackPoints), typeof(IList<TrackMapPoint>), typeof(TrackSectionMap),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Holds longitude in X and latitude in Y; the point (0,0) counts as unset and hides the
    /// cursor.
    /// </summary>
    public static readonly DependencyProperty CursorPositionProperty =
        DependencyProperty.Register(nameof(CursorPosition), typeof(Point), typeof(TrackSectionMap),
            new FrameworkPropertyMetadata(new Point(), FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty UseComboGProperty =
        DependencyProperty.Register(nameof(UseComboG), typeof(bool), typeof(TrackSectionMap),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Read only when UseComboG is true; a value above 0.000001 replaces the data's own min/max
    /// range with a fixed scale around this target.
    /// </summary>
    public static readonly DependencyProperty TargetValueProperty =
        DependencyProperty.Register(nameof(TargetValue), typeof(double), typeof(TrackSectionMap),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Same longitude-in-X, latitude-in-Y layout as the cursor, and (0,0) suppresses the marker.
    /// </summary>
    public static readonly DependencyProperty CornerEntryProperty =
        DependencyProperty.Register(nameof(CornerEntry), typeof(Point), typeof(TrackSectionMap),
            new FrameworkPropertyMetadata(new Point(), FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty CornerExitProperty =
        DependencyProperty.Register(nameof(CornerExit), typeof(Point), typeof(TrackSectionMap),
            new FrameworkPropertyMetadata(new Point(), FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Outline points store longitude in X and negated latitude in Y, so every use flips the sign
    /// of Y before mapping.
    /// </summary>
    public static readonly DependencyProperty TrackOutlineProperty =
        DependencyProperty.Register(nameof(TrackOutline), typeof(IList<Point>), typeof(TrackSectionMap),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ShowCornerMarkersProperty =
        DependencyProperty.Register(nameof(ShowCornerMarkers), typeof(bool), typeof(TrackSectionMap),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty CursorColorProperty =
        DependencyProperty.Register(nameof(CursorColor), typeof(Color), typeof(TrackSectionMap),
            new FrameworkPropertyMetadata(Colors.Yellow, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Inverts the red-to-green mapping in both the relative and the target colouring modes.
    /// </summary>
    public static readonly DependencyProperty FlipColoursProperty =
        DependencyProperty.Register(nameof(FlipColours), typeof(bool), typeof(TrackSectionMap),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Not clamped on assignment; OnRender clamps it to MinZoom..MaxZoom, and the wheel handler
    /// clamps before storing.
    /// </summary>
    public static readonly DependencyProperty ZoomLevelProperty =
        DependencyProperty.Register(nameof(ZoomLevel), typeof(double), typeof(TrackSectionMap),
            new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Added in pixels after scaling, so a pan moves the drawing by the same screen distance at any
    /// zoom.
    /// </summary>
    public static readonly DependencyProperty PanOffsetProperty =
        DependencyProperty.Register(nameof(PanOffset), typeof(Vector), typeof(TrackSectionMap),
            new FrameworkPropertyMetadata(new Vector(), FrameworkPropertyMetadataOptions.AffectsRender));

    public IList<TrackMapPoint>? TrackPoints
    {
        get => (IList<TrackMapPoint>?)GetValue(TrackPointsProperty);
        set => SetValue(TrackPointsProperty, value);
    }

    public Point CursorPosition
    {
        get => (Point)GetValue(CursorPositionProperty);
        set => SetValue(CursorPositionProperty, value);
    }

    public bool UseComboG
    {
        get => (bool)GetValue(UseComboGProperty);
        set => SetValue(UseComboGProperty, value);
    }

    public double TargetValue
    {
        get => (double)GetValue(TargetValueProperty);
        set => SetValue(TargetValueProperty, value);
    }

    public Point CornerEntry
    {
        get => (Point)GetValue(CornerEntryProperty);
        set => SetValue(CornerEntryProperty, value);
    }

    public Point CornerExit
    {
        get => (Point)GetValue(CornerExitProperty);
        set => SetValue(CornerExitProperty, value);
    }

    public IList<Point>? TrackOutline
    {
        get => (IList<Point>?)GetValue(TrackOutlineProperty);
        set => SetValue(TrackOutlineProperty, value);
    }

    public bool ShowCornerMarkers
    {
        get => (bool)GetValue(ShowCornerMarkersProperty);
        set => SetValue(ShowCornerMarkersProperty, value);
    }

    public Color CursorColor
    {
        get => (Color)GetValue(CursorColorProperty);
        set => SetValue(CursorColorProperty, value);
    }

    public bool FlipColours
    {
        get => (bool)GetValue(FlipColoursProperty);
        set => SetValue(FlipColoursProperty, value);
    }

    /// <summary>
    /// Each wheel step multiplies or divides by ZoomStep, so going from 1.0 to MaxZoom takes ten
    /// steps (1.15^10 ≈ 4.05, clamped to 4).
    /// </summary>
    private const double MinZoom = 0.25;
    private const double MaxZoom = 4.0;
    private const double ZoomStep = 1.15;

    public double ZoomLevel
    {
        get => (double)GetValue(ZoomLevelProperty);
        set => SetValue(ZoomLevelProperty, value);
    }

    public Vector PanOffset
    {
        get => (Vector)GetValue(PanOffsetProperty);
        set => SetValue(PanOffsetProperty, value);
    }

    /// <summary>
    /// At zoom 1 the padded window is twice the data extent, so the data fills the middle half of
    /// the limiting axis.
    /// </summary>
    public void ResetView()
    {
        ZoomLevel = 1.0;
        PanOffset = new Vector();
    }

    /// <summary>
    /// Drag state: pointer position and PanOffset captured at button-down; isDragging gates
    /// OnMouseMove.
    /// </summary>
    private Point dragStart;
    private Vector dragStartPanOffset;
    private bool isDragging;

    protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
    {
        dragStart = e.GetPosition(this);
        dragStartPanOffset = PanOffset;
        isDragging = true;
        // Capturing the mouse keeps move and up events arriving after the pointer leaves the
        // control, so the drag always ends on release.
        CaptureMouse();
        Cursor = System.Windows.Input.Cursors.SizeAll;
        e.Handled = true;
    }

    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
    {
        if (!isDragging) return;

        Point pos = e.GetPosition(this);
        // Pan is rebuilt from the start snapshot plus the total displacement rather than summed
        // per event. Example: start pan (10,0), pressed at (100,100), now at (130,90) gives pan
        // (40,-10).
        PanOffset = dragStartPanOffset + (pos - dragStart);
        e.Handled = true;
    }

    protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
    {
        if (isDragging)
        {
            isDragging = false;
            ReleaseMouseCapture();
            Cursor = null;
        }
        e.Handled = true;
    }

    protected override void OnMouseRightButtonDown(System.Windows.Input.MouseButtonEventArgs e)
    {
        // Marks right-button presses handled so they stop bubbling to parent elements.
        e.Handled = true;
    }

    protected override void OnMouseWheel(System.Windows.Input.MouseWheelEventArgs e)
    {
        // Only the sign of Delta is used, so every wheel event changes zoom by exactly one step
        // whatever its size.
        double factor = e.Delta > 0 ? ZoomStep : 1.0 / ZoomStep;
        ZoomLevel = Math.Clamp(ZoomLevel * factor, MinZoom, MaxZoom);
        e.Handled = true;
    }

    /// <summary>
    /// Segment colours are rounded to 32 hues from red to green, each backed by one prebuilt pen.
    /// </summary>
    private const int ColourBucketCount = 32;
    private const double SegmentPenThickness = 7;

    protected override void OnRender(DrawingContext dc)
    {
        double width = ActualWidth;
        double height = ActualHeight;

        if (width <= 0 || height <= 0)
            return;

        // A transparent fill makes the whole area hit-testable, so drags and wheel events work
        // over empty space and not only on drawn lines.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, width, height));

        var points = TrackPoints;
        if (points == null || points.Count <= 1)
            return;

        var outline = TrackOutline;

        double minLat = double.MaxValue;
        double maxLat = double.MinValue;
        double minLon = double.MaxValue;
        double maxLon = double.MinValue;

        foreach (var p in points)
        {
            if (p.Latitude < minLat) minLat = p.Latitude;
            if (p.Latitude > maxLat) maxLat = p.Latitude;
            if (p.Longitude < minLon) minLon = p.Longitude;
            if (p.Longitude > maxLon) maxLon = p.Longitude;
        }

        // Padding per side is range*(2/zoom-1)/2: at zoom 1 that is half the range, giving a
        // window twice the data; at zoom 2 it is zero and the data fills the window; at zoom 4 it
        // is negative, framing only the central half of the data while the rest is clipped.
        double zoom = Math.Clamp(ZoomLevel, MinZoom, MaxZoom);
        double expand = 2.0 / zoom;
        double latRange0 = maxLat - minLat;
        double lonRange0 = maxLon - minLon;
        double latPad = latRange0 * (expand - 1) / 2.0;
        double lonPad = lonRange0 * (expand - 1) / 2.0;
        minLat -= latPad;
        maxLat += latPad;
        minLon -= lonPad;
        maxLon += lonPad;

        double latRange = maxLat - minLat;
        double lonRange = maxLon - minLon;

        // Returns when all samples share one position, since there is no extent to scale.
        if (latRange < 1e-9 && lonRange < 1e-9)
            return;

        double centerLat = (minLat + maxLat) / 2.0;
        // Longitude spans are multiplied by the cosine of the centre latitude, scaled by the
        // constant shown; ToCanvas applies the same factor, so the fit and the drawing agree.
        double lonAspect = Math.Cos(centerLat * Math.PI / 10800.0);
        double lonRangeScaled = lonRange * lonAspect;
        const double padding = 12.0;

        double usableWidth = width - padding * 2;
        double usableHeight = height - padding * 2;
        // One scale for both axes keeps the shape undistorted and the tighter axis decides it; a
        // zero range gives 1 instead of an infinite ratio.
        double baseScale = Math.Min(
            latRange > 0 ? usableHeight / latRange : 1,
            lonRangeScaled > 0 ? usableWidth / lonRangeScaled : 1);
        double scale = baseScale;
        // Splits the leftover space on the looser axis evenly so the drawing is centred.
        double offsetX = padding + (usableWidth - lonRangeScaled * scale) / 2;
        double offsetY = padding + (usableHeight - latRange * scale) / 2;

        Vector pan = PanOffset;

        // x grows with longitude, y uses maxLat minus latitude so larger latitudes sit higher, and
        // the pan vector is added last.
        Point ToCanvas(double lon, double lat)
        {
            return new Point(
                offsetX + (lon - minLon) * scale * lonAspect + pan.X,
                offsetY + (maxLat - lat) * scale + pan.Y);
        }

        // Zoom above 2 and panning place geometry outside the bounds, so everything is clipped
        // until the Pop at the end.
        dc.PushClip(new System.Windows.Media.RectangleGeometry(new Rect(0, 0, width, height)));

        // Static centreline outline drawn behind the colour-coded segments.
        if (outline != null && outline.Count > 1)
        {
            var outlinePen = new Pen(Brushes.DimGray, 1.5);
            outlinePen.Freeze();
            // Margin of the larger padded range on every side; a segment is skipped only when both
            // ends lie beyond it on the same side, and other segments are drawn and left to the
            // clip.
            double pad = Math.Max(latRange, lonRange);
            for (int i = 0; i < outline.Count - 1; i++)
            {
                double a1 = outline[i].X, a2 = -outline[i].Y;
                double b1 = outline[i + 1].X, b2 = -outline[i + 1].Y;
                if ((a2 < minLat - pad && b2 < minLat - pad) || (a2 > maxLat + pad && b2 > maxLat + pad) ||
                    (a1 < minLon - pad && b1 < minLon - pad) || (a1 > maxLon + pad && b1 > maxLon + pad))
                    continue;
                dc.DrawLine(outlinePen, ToCanvas(a1, a2), ToCanvas(b1, b2));
            }
        }

        bool useComboG = UseComboG;
        bool flipColours = FlipColours;
        double targetValue = TargetValue;
        // Target mode needs combined grip and a positive target; otherwise colours are relative to
        // the data's own extremes.
        bool hasTarget = useComboG && targetValue > 0.000001;

        double minVal = double.MaxValue;
        double maxVal = double.MinValue;
        // Extremes are only needed in relative mode, so the scan is skipped when a target is set.
        if (!hasTarget)
        {
            foreach (var p in points)
            {
                double v = useComboG ? p.ComboG : p.LongAcc;
                if (v < minVal) minVal = v;
                if (v > maxVal) maxVal = v;
            }
        }

        // Stops one short because each segment needs a following point; the last sample only
        // serves as an endpoint.
        for (int i = 0; i < points.Count - 1; i++)
        {
            // Skipped samples leave a gap, yet a skipped sample can still be the end of the
            // segment before it.
            if (points[i].IsPadding) continue;
            if (points[i].Opacity <= 0) continue;

            Point p1 = ToCanvas(points[i].Longitude, points[i].Latitude);
            Point p2 = ToCanvas(points[i + 1].Longitude, points[i + 1].Latitude);

            double normalised = hasTarget
                ? NormaliseToTarget(points[i].ComboG, targetValue, flipColours)
                : Normalise(useComboG ? points[i].ComboG : points[i].LongAcc, minVal, maxVal, useComboG, flipColours);
            int colourBucket = ColourBucketIndex(normalised);
            dc.DrawLine(GetSegmentPen(colourBucket, points[i].Opacity), p1, p2);
        }

        if (ShowCornerMarkers)
        {
            // Reads the text foreground value inherited from parent elements for both markers.
            var markerBrush = (Brush)GetValue(TextElement.ForegroundProperty);
            DrawCornerMarker(dc, ToCanvas, CornerEntry, outline, markerBrush);
            DrawCornerMarker(dc, ToCanvas, CornerExit, outline, markerBrush);
        }

        Point cursor = CursorPosition;
        // (0,0) is treated as no cursor position.
        if (cursor.X != 0 || cursor.Y != 0)
        {
            Point cursorCanvas = ToCanvas(cursor.X, cursor.Y);
            var cursorBrush = new SolidColorBrush(CursorColor);
            cursorBrush.Freeze();
            dc.DrawEllipse(cursorBrush,
                           new Pen(Brushes.Black, 1.5),
                           cursorCanvas, 5, 5);
        }

        dc.Pop();
    }

    /// <summary>
    /// Draws a 24-pixel tick across the track at the given position, oriented by the outline near
    /// it, or a dot if the outline is too short.
    /// </summary>
    private static void DrawCornerMarker(DrawingContext dc, Func<double, double, Point> toCanvas, Point gpsPosition, IList<Point>? outline, Brush brush)
    {
        if (gpsPosition.X == 0 && gpsPosition.Y == 0) return;

        Point centre = toCanvas(gpsPosition.X, gpsPosition.Y);

        // With fewer than three outline points no direction is taken, and a small dot of radius 3
        // is drawn instead.
        if (outline == null || outline.Count <= 2)
        {
            dc.DrawEllipse(brush, null, centre, 3, 3);
            return;
        }

        // Nearest centreline point by squared distance.
        int nearest = 0;
        double best = double.MaxValue;
        for (int i = 0; i < outline.Count; i++)
        {
            // Distance is measured in raw coordinate units without the lonAspect factor that the
            // drawing uses.
            double dx = outline[i].X - gpsPosition.X;
            double dy = -outline[i].Y - gpsPosition.Y;
            double d = dx * dx + dy * dy;
            if (d < best) { best = d; nearest = i; }
        }

        // Neighbour indices wrap, treating the outline as a closed loop: a nearest point at index
        // 0 uses the last point as its predecessor.
        int prev = (nearest - 1 + outline.Count) % outline.Count;
        int next = (nearest + 1) % outline.Count;
        Point pPrev = toCanvas(outline[prev].X, -outline[prev].Y);
        Point pNext = toCanvas(outline[next].X, -outline[next].Y);

        // The direction from previous to next neighbour in pixel space approximates the track
        // direction at the nearest point.
        double tx = pNext.X - pPrev.X;
        double ty = pNext.Y - pPrev.Y;
        double len = Math.Sqrt(tx * tx + ty * ty);
        // Coincident neighbours give no direction, and then no marker is drawn at all.
        if (len < 0.000001) return;

        // Rotating the unit tangent by 90 degrees gives the normal; the tick is centred on the
        // corner position itself, not on the outline point.
        double nx = -ty / len;
        double ny = tx / len;

        const double halfLen = 12;
        var marker = new Pen(brush, 2);
        marker.Freeze();
        dc.DrawLine(marker,
            new Point(centre.X - nx * halfLen, centre.Y - ny * halfLen),
            new Point(centre.X + nx * halfLen, centre.Y + ny * halfLen));
    }

    /// <summary>
    /// Static caches shared by every instance; faded pens are created lazily, one per colour and
    /// opacity bucket.
    /// </summary>
    private static readonly Pen[] SegmentPens = BuildSegmentPens();
    private const int OpacityBucketCount = 8;
    private static readonly Pen[,] FadedSegmentPens = new Pen[ColourBucketCount, OpacityBucketCount];

    private static Pen[] BuildSegmentPens()
    {
        var pens = new Pen[ColourBucketCount];
        for (int i = 0; i < ColourBucketCount; i++)
        {
            // Bucket 0 gets hue 0 (red), bucket 31 gets hue 120 (green), and bucket 16 gets about
            // 61.9.
            double hue = i / (ColourBucketCount - 1.0) * 120.0;
            var pen = new Pen(new SolidColorBrush(HueToColour(hue)), SegmentPenThickness)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round
            };
            pen.Freeze();
            pens[i] = pen;
        }
        return pens;
    }

    private static Pen GetSegmentPen(int colourBucket, double opacity)
    {
        // Opacity of 1 or more uses the shared opaque pens directly.
        if (opacity >= 1.0) return SegmentPens[colourBucket];

        // Example: opacity 0.5 gives 3.5, which rounds to 4, so alpha is round(255*4/7) = 146.
        // Opacity up to 1/14 lands in bucket 0 and draws with alpha 0.
        int opacityBucket = System.Math.Clamp((int)System.Math.Round(opacity * (OpacityBucketCount - 1)), 0, OpacityBucketCount - 1);
        var cached = FadedSegmentPens[colourBucket, opacityBucket];
        if (cached != null) return cached;

        // Keeps the bucket's RGB from the opaque pen and only replaces alpha, so faded and opaque
        // segments share one hue.
        var baseColour = ((SolidColorBrush)SegmentPens[colourBucket].Brush).Color;
        byte alpha = (byte)System.Math.Round(255.0 * opacityBucket / (OpacityBucketCount - 1));
        var pen = new Pen(new SolidColorBrush(Color.FromArgb(alpha, baseColour.R, baseColour.G, baseColour.B)), SegmentPenThickness)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round
        };
        pen.Freeze();
        FadedSegmentPens[colourBucket, opacityBucket] = pen;
        return pen;
    }

    /// <summary>
    /// Out-of-range input is clamped. Example: 0.5 gives 15.5, which Math.Round sends to the even
    /// value 16.
    /// </summary>
    private static int ColourBucketIndex(double normalised)
    {
        double clamped = Math.Clamp(normalised, 0.0, 1.0);
        return (int)Math.Round(clamped * (ColourBucketCount - 1));
    }

    /// <summary>
    /// A zero range, where all values are equal, gives 0.5, the middle of the scale. Example: min
    /// -1, max 0.5, value 0.2 gives 0.8; for longitudinal acceleration that becomes 0.2, which is
    /// bucket 6.
    /// </summary>
    private static double Normalise(double value, double minVal, double maxVal, bool useComboG, bool flip)
    {
        double range = maxVal - minVal;
        double normalised = range > 0 ? (value - minVal) / range : 0.5;

        // For longitudinal acceleration the scale is reversed so the largest value is red and the
        // smallest green; combined grip keeps the largest green, and flip inverts either result.
        if (!useComboG) normalised = 1 - normalised;
        if (flip) normalised = 1 - normalised;

        return normalised;
    }

    /// <summary>
    /// Values at or below half the target are 0 (red), values at or above the target are 1 (green),
    /// and values between are linear. Example: target 1.2, value 0.9 gives (0.9-0.6)/0.6 = 0.5.
    /// </summary>
    private static double NormaliseToTarget(double value, double target, bool flip)
    {
        double neutral = target / 2.0;
        double normalised;
        if (value <= neutral)
            normalised = 0;
        else if (value >= target)
            normalised = 1;
        else
            normalised = (value - neutral) / (target - neutral);

        if (flip) normalised = 1 - normalised;
        return normalised;
    }

    /// <summary>
    /// 0 (hue=0, red) .. 120 (hue=120, green).
    /// </summary>
    private static Color HueToColour(double hue)
    {
        // Chroma 0.85 caps each channel at 216; x peaks at hue 60, where hue/60 % 2 - 1 is 0,
        // giving (0.85, 0.85, 0).
        double chroma = 0.85;
        double x = chroma * (1 - Math.Abs(hue / 60.0 % 2 - 1));
        double m = 0;

        (double r, double g, double b) = hue switch
        {
            < 60 => (chroma, x, 0.0),
            < 120 => (x, chroma, 0.0),
            < 180 => (0.0, chroma, x),
            < 240 => (0.0, x, chroma),
            _ => (x, 0.0, chroma)
        };

        // The casts truncate, so 0.85*255 = 216.75 becomes 216.
        return Color.FromRgb(
            (byte)((r + m) * 255),
            (byte)((g + m) * 255),
            (byte)((b + m) * 255));
    }
}
