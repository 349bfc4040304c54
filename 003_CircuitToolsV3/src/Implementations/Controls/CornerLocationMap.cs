/*
 * Draws a list of geographic points as a closed outline fitted inside the element, with an
 * optional dot on top. On each render, OnRender finds the bounding box, narrows longitude by the
 * cosine of the middle latitude, and picks one uniform scale and centring offset. Project then
 * maps every point with those shared values, so the outline and the dot use the same screen space.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace CircuitToolsV3.Implementations.Controls;

/// <summary>
/// Renders a mini circuit map (track outline stored as X=longitude minutes, Y=-latitude
/// minutes) with a marker at the supplied position.
/// </summary>
public class CornerLocationMap : FrameworkElement
{
    /// <summary>
    /// Assigning a new list triggers a redraw, but editing items inside the same list does not,
    /// because only the property value itself is watched. The default is null, which draws nothing.
    /// </summary>
    public static readonly DependencyProperty TrackOutlineProperty =
        DependencyProperty.Register(nameof(TrackOutline), typeof(IList<Point>),
            typeof(CornerLocationMap), new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>X = longitude (minutes), Y = -latitude (minutes).</summary>
    public IList<Point> TrackOutline
    {
        get => (IList<Point>)GetValue(TrackOutlineProperty);
        set => SetValue(TrackOutlineProperty, value);
    }

    public static readonly DependencyProperty CornerPositionProperty =
        DependencyProperty.Register(nameof(CornerPosition), typeof(Point),
            typeof(CornerLocationMap), new FrameworkPropertyMetadata(default(Point),
                FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>The marked point in the same coordinate space as TrackOutline.</summary>
    public Point CornerPosition
    {
        get => (Point)GetValue(CornerPositionProperty);
        set => SetValue(CornerPositionProperty, value);
    }

    /// <summary>
    /// Defaults to OrangeRed and fills only the dot. The outline takes its colour from the
    /// inherited Foreground.
    /// </summary>
    public static readonly DependencyProperty MarkerBrushProperty =
        DependencyProperty.Register(nameof(MarkerBrush), typeof(Brush),
            typeof(CornerLocationMap), new FrameworkPropertyMetadata(Brushes.OrangeRed,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public Brush MarkerBrush
    {
        get => (Brush)GetValue(MarkerBrushProperty);
        set => SetValue(MarkerBrushProperty, value);
    }

    /// <summary>
    /// Returns without drawing if there are fewer than two points, the element has no size, every
    /// point is the same, or the padding leaves no room.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        var outline = TrackOutline;
        if (outline == null || outline.Count <= 1)
        {
            return;
        }

        double width = ActualWidth;
        double height = ActualHeight;
        if (width <= 0 || height <= 0)
        {
            return;
        }

        // A single pass finds the bounding box. Y is negated back, so maxLat is the northern edge,
        // which maps to the top of the screen.
        double minLatNeg = double.MaxValue;
        var maxLat = double.MinValue;
        double minLon = double.MaxValue;
        double maxLon = double.MinValue;
        foreach (var p in outline)
        {
            double lon = p.X;
            double latNeg = -p.Y;            // stored negated — recover the true latitude
            if (latNeg < minLatNeg) { minLatNeg = latNeg; }
            if (latNeg > maxLat) { maxLat = latNeg; }
            if (lon < minLon) { minLon = lon; }
            if (lon > maxLon) { maxLon = lon; }
        }

        double latSpan = maxLat - minLatNeg;
        double lonSpan = maxLon - minLon;
        if (latSpan < 1e-9 && lonSpan < 1e-9)
        {
            return;
        }

        // Longitude degrees are visibly narrower than latitude degrees on the ground away
        // from the equator, so scale longitude by cos(latitude) to keep the drawn circuit
        // at its true proportions rather than stretched horizontally.
        double midLat = (minLatNeg + maxLat) / 2 * System.Math.PI / 10800;
        // The factor π/10800 turns minutes into radians, since 180 degrees is 10800 minutes.
        double lonAspect = System.Math.Cos(midLat);
        double lonSpanReal = lonSpan * lonAspect;

        const double padding = 6;
        double drawWidth = width - (padding * 2);
        double drawHeight = height - (padding * 2);
        if (drawWidth <= 0 || drawHeight <= 0)
        {
            return;
        }

        // The tighter of the two axis fits is used, so neither axis overflows. The ternaries avoid
        // dividing by zero when one span is flat. Example: a 200x100 element with latSpan 2 and
        // lonSpanReal 4 gives drawHeight 88 and drawWidth 188, so scale is min(44, 47) = 44,
        // offsetX is 6 + (188 - 176) / 2 = 12, and offsetY is 6.
        double scale = System.Math.Min(latSpan > 0 ? drawHeight / latSpan : 1,
            lonSpanReal > 0 ? drawWidth / lonSpanReal : 1);
        double offsetX = padding + ((drawWidth - (lonSpanReal * scale)) / 2);
        double offsetY = padding + (drawHeight - (latSpan * scale)) / 2;

        var trackPen = new Pen((Brush)GetValue(TextElement.ForegroundProperty), 1.8)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round
        };
        // Freezing makes the pen immutable, so the render data can keep it without tracking
        // changes.
        trackPen.Freeze();

        // Joins each point to the next one.
        for (int i = 0; i < outline.Count - 1; i++)
        {
            var a = Project(outline[i].X, -outline[i].Y, minLon, maxLat, lonAspect, scale, offsetX, offsetY);
            var b = Project(outline[i + 1].X, -outline[i + 1].Y, minLon, maxLat, lonAspect, scale, offsetX, offsetY);
            dc.DrawLine(trackPen, a, b);
        }

        // Close the loop from the outline's last point back to its first.
        var first = Project(outline[0].X, -outline[0].Y, minLon, maxLat, lonAspect, scale, offsetX, offsetY);
        var last = Project(outline[outline.Count - 1].X, -outline[outline.Count - 1].Y, minLon, maxLat, lonAspect, scale, offsetX, offsetY);
        dc.DrawLine(trackPen, last, first);

        // A zero coordinate means no corner position, so no marker is drawn.
        var corner = CornerPosition;
        if (corner.X == 0 && corner.Y == 0)
        {
            return;
        }

        var markerPoint = Project(corner.X, -corner.Y, minLon, maxLat, lonAspect, scale, offsetX, offsetY);
        // The same radius of 5 on both axes gives a circle with no stroke.
        dc.DrawEllipse(MarkerBrush, null, markerPoint, 5, 5);
    }

    /// <summary>
    /// Longitude is measured from minLon and narrowed by lonAspect, and latitude is measured
    /// downward from maxLat.
    /// </summary>
    private static Point Project(double lon, double lat, double minLon, double maxLat,
        double lonAspect, double scale, double offsetX, double offsetY) =>
        // Latitude increases northward, but screen Y increases downward — invert it.
        new(offsetX + ((lon - minLon) * scale * lonAspect), offsetY + ((maxLat - lat) * scale));
}
