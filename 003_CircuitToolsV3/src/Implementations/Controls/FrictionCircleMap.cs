/*
 * Renders a circular acceleration plot entirely in OnRender, redrawn whenever any dependency
 * property changes because each one is registered with AffectsRender. One scale in G (pixels per
 * G) is derived from the observed peak or the target ring. That scale places the session envelope,
 * rings, target ring, dots and cursor, so all layers line up. Layers are painted back to front:
 * the plot disc, hull, axes and rings, the target ring, the labels, the reference dots, the lap
 * dots and then the cursor. Positive X is drawn to the right and positive Y downward, matching the
 * axis captions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Properties;

namespace CircuitToolsV3.Implementations.Controls;

/// <summary>
/// Circular friction-circle plot: a ring of the *maximum available* performance (TargetG)
/// with the lap's lateral/longitudinal acceleration dots and the sampled cursor overlaid.
/// Both axes share one scale.
/// </summary>
public class FrictionCircleMap : FrameworkElement
{
	/// <summary>
	/// Sample coordinates are in G, not in display units; OnRender multiplies each by the
	/// pixels-per-G scale, so positive Y lands below the centre.
	/// </summary>
	public static readonly DependencyProperty SamplePointsProperty =
		DependencyProperty.Register(nameof(SamplePoints), typeof(IList<Point>), typeof(FrictionCircleMap),
			new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

	public IList<Point>? SamplePoints
	{
		get => (IList<Point>?)GetValue(SamplePointsProperty);
		set => SetValue(SamplePointsProperty, value);
	}

	/// <summary>
	/// Reference dots use the same coordinate convention and scale as SamplePoints, so both sets
	/// overlay directly.
	/// </summary>
	public static readonly DependencyProperty RefSamplePointsProperty =
		DependencyProperty.Register(nameof(RefSamplePoints), typeof(IList<Point>), typeof(FrictionCircleMap),
			new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

	/// <summary>Reference dots shown dimmed behind <see cref="SamplePoints"/>, if any.</summary>
	public IList<Point>? RefSamplePoints
	{
		get => (IList<Point>?)GetValue(RefSamplePointsProperty);
		set => SetValue(RefSamplePointsProperty, value);
	}

	/// <summary>
	/// OnRender treats zero or negative values as 1.5 G.
	/// </summary>
	public static readonly DependencyProperty MaxGProperty =
		DependencyProperty.Register(nameof(MaxG), typeof(double), typeof(FrictionCircleMap),
			new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));

	/// <summary>Observed peak G-vector magnitude — the fallback plot limit when no target is known.</summary>
	public double MaxG
	{
		get => (double)GetValue(MaxGProperty);
		set => SetValue(MaxGProperty, value);
	}

	/// <summary>
	/// This colour is used for the lap dots; the cursor is drawn in CursorColor instead.
	/// </summary>
	public static readonly DependencyProperty DotColorProperty =
		DependencyProperty.Register(nameof(DotColor), typeof(System.Windows.Media.Color), typeof(FrictionCircleMap),
			new FrameworkPropertyMetadata(Colors.DodgerBlue, FrameworkPropertyMetadataOptions.AffectsRender));

	public System.Windows.Media.Color DotColor
	{
		get => (System.Windows.Media.Color)GetValue(DotColorProperty);
		set => SetValue(DotColorProperty, value);
	}

	public static readonly DependencyProperty RefDotColorProperty =
		DependencyProperty.Register(nameof(RefDotColor), typeof(System.Windows.Media.Color), typeof(FrictionCircleMap),
			new FrameworkPropertyMetadata(Colors.LightGray, FrameworkPropertyMetadataOptions.AffectsRender));

	public System.Windows.Media.Color RefDotColor
	{
		get => (System.Windows.Media.Color)GetValue(RefDotColorProperty);
		set => SetValue(RefDotColorProperty, value);
	}

	/// <summary>
	/// An index inside SamplePoints makes the cursor follow that sample; the default -1, or any
	/// out-of-range index, falls back to CursorPoint.
	/// </summary>
	public static readonly DependencyProperty CursorSampleIndexProperty =
		DependencyProperty.Register(nameof(CursorSampleIndex), typeof(int), typeof(FrictionCircleMap),
			new FrameworkPropertyMetadata(-1, FrameworkPropertyMetadataOptions.AffectsRender));

	public int CursorSampleIndex
	{
		get => (int)GetValue(CursorSampleIndexProperty);
		set => SetValue(CursorSampleIndexProperty, value);
	}

	public static readonly DependencyProperty CursorColorProperty =
		DependencyProperty.Register(nameof(CursorColor), typeof(System.Windows.Media.Color), typeof(FrictionCircleMap),
			new FrameworkPropertyMetadata(Colors.Black, FrameworkPropertyMetadataOptions.AffectsRender));

	public System.Windows.Media.Color CursorColor
	{
		get => (System.Windows.Media.Color)GetValue(CursorColorProperty);
		set => SetValue(CursorColorProperty, value);
	}

	public static readonly DependencyProperty CursorStyleProperty =
		DependencyProperty.Register(nameof(CursorStyle), typeof(FrictionCircleCursorStyle), typeof(FrictionCircleMap),
			new FrameworkPropertyMetadata(FrictionCircleCursorStyle.SimpleBall, FrameworkPropertyMetadataOptions.AffectsRender));

	public FrictionCircleCursorStyle CursorStyle
	{
		get => (FrictionCircleCursorStyle)GetValue(CursorStyleProperty);
		set => SetValue(CursorStyleProperty, value);
	}

	/// <summary>
	/// The ring is only drawn while ShowTarget is true, and only then can it enlarge the plot scale
	/// beyond MaxG.
	/// </summary>
	public static readonly DependencyProperty TargetGProperty =
		DependencyProperty.Register(nameof(TargetG), typeof(double), typeof(FrictionCircleMap),
			new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

	/// <summary>Predicted peak G-vector magnitude; the outer (dashed) friction ring. 0 = not available.</summary>
	public double TargetG
	{
		get => (double)GetValue(TargetGProperty);
		set => SetValue(TargetGProperty, value);
	}

	public static readonly DependencyProperty ShowTargetProperty =
		DependencyProperty.Register(nameof(ShowTarget), typeof(bool), typeof(FrictionCircleMap),
			new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));

	public bool ShowTarget
	{
		get => (bool)GetValue(ShowTargetProperty);
		set => SetValue(ShowTargetProperty, value);
	}

	/// <summary>
	/// Hull vertices are in G and are scaled exactly like the sample dots.
	/// </summary>
	public static readonly DependencyProperty SessionHullProperty =
		DependencyProperty.Register(nameof(SessionHull), typeof(IList<Point>), typeof(FrictionCircleMap),
			new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

	/// <summary>Pre-computed hull of the session-wide G values, drawn as a faint filled polygon
	/// behind the per-lap scatter. Not drawn when null or with fewer than three points.</summary>
	public IList<Point>? SessionHull
	{
		get => (IList<Point>?)GetValue(SessionHullProperty);
		set => SetValue(SessionHullProperty, value);
	}

	public static readonly DependencyProperty ShowSessionProperty =
		DependencyProperty.Register(nameof(ShowSession), typeof(bool), typeof(FrictionCircleMap),
			new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));

	public bool ShowSession
	{
		get => (bool)GetValue(ShowSessionProperty);
		set => SetValue(ShowSessionProperty, value);
	}

	public static readonly DependencyProperty SessionHullFillProperty =
		DependencyProperty.Register(nameof(SessionHullFill), typeof(System.Windows.Media.Brush), typeof(FrictionCircleMap),
			new FrameworkPropertyMetadata(new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE0, 0xE0, 0xE0)), FrameworkPropertyMetadataOptions.AffectsRender));

	public System.Windows.Media.Brush SessionHullFill
	{
		get => (System.Windows.Media.Brush)GetValue(SessionHullFillProperty);
		set => SetValue(SessionHullFillProperty, value);
	}

	public static readonly DependencyProperty SessionHullStrokeProperty =
		DependencyProperty.Register(nameof(SessionHullStroke), typeof(System.Windows.Media.Brush), typeof(FrictionCircleMap),
			new FrameworkPropertyMetadata(new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xC0, 0xC0, 0xC0)), FrameworkPropertyMetadataOptions.AffectsRender));

	public System.Windows.Media.Brush SessionHullStroke
	{
		get => (System.Windows.Media.Brush)GetValue(SessionHullStrokeProperty);
		set => SetValue(SessionHullStrokeProperty, value);
	}

	public static readonly DependencyProperty PlotFillProperty =
		DependencyProperty.Register(nameof(PlotFill), typeof(System.Windows.Media.Brush), typeof(FrictionCircleMap),
			new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender));

	public System.Windows.Media.Brush PlotFill
	{
		get => (System.Windows.Media.Brush)GetValue(PlotFillProperty);
		set => SetValue(PlotFillProperty, value);
	}

	/// <summary>
	/// This point is drawn only when CursorSampleIndex does not select a valid sample; it is in G
	/// like the samples.
	/// </summary>
	public static readonly DependencyProperty CursorPointProperty =
		DependencyProperty.Register(nameof(CursorPoint), typeof(Point?), typeof(FrictionCircleMap),
			new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

	public Point? CursorPoint
	{
		get => (Point?)GetValue(CursorPointProperty);
		set => SetValue(CursorPointProperty, value);
	}

	public static readonly DependencyProperty AxisBrushProperty =
		DependencyProperty.Register(nameof(AxisBrush), typeof(System.Windows.Media.Brush), typeof(FrictionCircleMap),
			new FrameworkPropertyMetadata(Brushes.Black, FrameworkPropertyMetadataOptions.AffectsRender));

	public System.Windows.Media.Brush AxisBrush
	{
		get => (System.Windows.Media.Brush)GetValue(AxisBrushProperty);
		set => SetValue(AxisBrushProperty, value);
	}

	/// <summary>
	/// The multiplier changes only the ring spacing and the tick label numbers; dot, hull and
	/// target positions stay in G.
	/// </summary>
	public static readonly DependencyProperty UnitMultiplierProperty =
		DependencyProperty.Register(nameof(UnitMultiplier), typeof(double), typeof(FrictionCircleMap),
			new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));

	public double UnitMultiplier
	{
		get => (double)GetValue(UnitMultiplierProperty);
		set => SetValue(UnitMultiplierProperty, value);
	}

	/// <summary>
	/// The ring step is derived from a third of the scaled maximum before rounding, so the actual
	/// ring count can be fewer than three.
	/// </summary>
	private const int RingCount = 3;
	private const double TickLabelFontSize = 10.0;
	private const double AxisLabelFontSize = 11.0;
	private const double CompassLabelMargin = 16.0;
	/// <summary>Clearance between the axis endpoint and its lateral acceleration label (pixels).</summary>
	private const double LatAccLabelClearance = 22.0;
	private const double DotOpacity = 0.75;

	/// <summary>
	/// Marking these clicks handled stops them bubbling to parent elements; this works across the
	/// whole control because OnRender paints a transparent background for hit testing.
	/// </summary>
	protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e) => e.Handled = true;
	protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e) => e.Handled = true;
	protected override void OnMouseRightButtonDown(System.Windows.Input.MouseButtonEventArgs e) => e.Handled = true;

	protected override void OnRender(DrawingContext dc)
	{
		double w = ActualWidth;
		double h = ActualHeight;
		if (w <= 0 || h <= 0)
		{
			return;
		}

		// Subtracting 32 leaves 16 pixels on each side of the square plot for the captions; an
		// element smaller than 32 pixels in either dimension draws nothing.
		double size = Math.Min(w, h) - 32.0;
		if (size <= 0)
		{
			return;
		}

		double cx = w / 2.0;
		double cy = h / 2.0;
		double plotRadius = size / 2.0;
		double maxG = MaxG > 0 ? MaxG : 1.5;
		double target = TargetG;
		// Fixed scale: the target if shown and larger, else the observed peak.
		double scaleG = ShowTarget && target > maxG ? target : maxG;
		double pix = plotRadius / scaleG;      // pixels per G

		// A transparent fill over the full bounds makes the whole element hit-testable, which the
		// plot disc alone would not.
		dc.DrawRectangle(Brushes.Transparent, null, new System.Windows.Rect(0, 0, w, h));
		dc.DrawEllipse(PlotFill, null, new Point(cx, cy), plotRadius, plotRadius);

		// Three vertices are the minimum for a filled polygon; the figure is closed back to the
		// first vertex, so the list need not repeat it.
		if (ShowSession && SessionHull is { Count: > 2 } sessionHull)
		{
			Pen hullPen = new Pen(SessionHullStroke, 1.0);
			// The stroke brush comes from a property and may be unfreezable, so the pen is frozen
			// only when that is possible.
			if (hullPen.CanFreeze)
			{
				hullPen.Freeze();
			}
			StreamGeometry hullGeom = new StreamGeometry();
			using (StreamGeometryContext gc = hullGeom.Open())
			{
				gc.BeginFigure(new Point(cx + sessionHull[0].X * pix, cy + sessionHull[0].Y * pix), true, true);
				for (int i = 1; i < sessionHull.Count; i++)
				{
					gc.LineTo(new Point(cx + sessionHull[i].X * pix, cy + sessionHull[i].Y * pix), true, true);
				}
			}
			hullGeom.Freeze();
			dc.DrawGeometry(SessionHullFill, hullPen, hullGeom);
		}

		Brush axis = AxisBrush;
		// This axis pen, 0.75 px thick, is reused for the scale rings below.
		Pen axisPen = new Pen(axis, DotOpacity) { DashStyle = DashStyles.Solid };
		axisPen.Freeze();
		Rect plotRect = new Rect(cx - plotRadius, cy - plotRadius, size, size);
		dc.DrawLine(axisPen, new Point(cx - plotRadius, cy), new Point(cx + plotRadius, cy));
		dc.DrawLine(axisPen, new Point(cx, cy - plotRadius), new Point(cx, cy + plotRadius));

		double unit = UnitMultiplier > 0 ? UnitMultiplier : 1.0;
		double maxValue = scaleG * unit;
		// Example: scaleG 1.5 with unit 1 gives a rough step of 0.5, which stays 0.5, so rings are
		// drawn at 0.5, 1.0 and 1.5.
		double step = NiceStep(maxValue / RingCount);

		// The small tolerance keeps a ring that should land exactly on the edge from being dropped
		// by floating-point drift in the repeated additions. Its radius v / maxValue * plotRadius
		// equals v / unit * pix, so the rings agree with the dot scale.
		for (double v = step; v <= maxValue + step * 1e-6; v += step)
		{
			double r = v / maxValue * plotRadius;
			dc.DrawEllipse(null, axisPen, new Point(cx, cy), r, r);
		}

		if (ShowTarget && target > 0.0)
		{
			Pen targetPen = new Pen(Brushes.Orange, 2.0) { DashStyle = new DashStyle(new double[] { 4, 2 }, 0) };
			targetPen.Freeze();
			// When ShowTarget is on, scaleG is never below target, so this radius is at most
			// plotRadius and the ring stays inside the disc.
			double tr = target * pix;
			dc.DrawEllipse(null, targetPen, new Point(cx, cy), tr, tr);
		}

		Typeface typeface = new Typeface(
			new System.Windows.Media.FontFamily("Segoe UI"),
			FontStyles.Normal,
			FontWeights.Normal,
			FontStretches.Normal);
		double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
		// The loop repeats the ring loop exactly so each label sits on its ring; labels are
		// centred on where the ring crosses the positive X axis, 2 px below the axis line.
		for (double v = step; v <= maxValue + step * 1e-6; v += step)
		{
			double r = v / maxValue * plotRadius;
			FormattedText ftTick = new FormattedText(
				v.ToString("0.##", CultureInfo.InvariantCulture),
				CultureInfo.InvariantCulture,
				FlowDirection.LeftToRight,
				typeface,
				TickLabelFontSize,
				axis,
				dpi);
			dc.DrawText(ftTick, new Point(cx + r - ftTick.Width / 2.0, cy + 2));
		}

		// Negative longitudinal acceleration is labelled above the disc and positive below,
		// matching the downward positive Y of the plotting transform.
		DrawLabel(dc, typeface, dpi, axis, CircuitToolsV3.Properties.Resources.CoachFrictionCircleNegLongAcc, new Point(cx, plotRect.Top - 2),
			System.Windows.HorizontalAlignment.Center, System.Windows.VerticalAlignment.Bottom);
		DrawLabel(dc, typeface, dpi, axis, CircuitToolsV3.Properties.Resources.CoachFrictionCirclePosLongAcc, new Point(cx, plotRect.Bottom + 2),
			System.Windows.HorizontalAlignment.Center, System.Windows.VerticalAlignment.Top);
		// Lateral captions are rotated to read along the vertical edges, centred 22 px outside the
		// plot square; positive is on the right.
		DrawRotatedLabel(dc, typeface, dpi, axis, CircuitToolsV3.Properties.Resources.CoachFrictionCirclePosLatAcc, new Point(plotRect.Right + LatAccLabelClearance, cy), 90.0);
		DrawRotatedLabel(dc, typeface, dpi, axis, CircuitToolsV3.Properties.Resources.CoachFrictionCircleNegLatAcc, new Point(plotRect.Left - LatAccLabelClearance, cy), -90.0);

		// Dots grow with the plot, with a floor of 1.5 px; a 360 px plot gives 3 px dots.
		double dotRadius = Math.Max(1.5, size / 120.0);
		IList<Point>? refPoints = RefSamplePoints;
		// Reference dots are drawn first so the current lap's dots paint over them.
		if (refPoints != null && refPoints.Count > 0)
		{
			SolidColorBrush refDotBrush = new SolidColorBrush(WithDotOpacity(RefDotColor));
			refDotBrush.Freeze();
			DrawDots(dc, refPoints, refDotBrush, dotRadius, cx, cy, pix, plotRect);
		}

		IList<Point>? points = SamplePoints;
		if (points != null && points.Count > 0)
		{
			SolidColorBrush dotBrush = new SolidColorBrush(WithDotOpacity(DotColor));
			dotBrush.Freeze();
			DrawDots(dc, points, dotBrush, dotRadius, cx, cy, pix, plotRect);
		}

		int cursorSampleIndex = CursorSampleIndex;
		// A valid sample index takes priority over an explicit CursorPoint. The index is checked
		// against SamplePoints only, never against RefSamplePoints.
		Point? cursorPoint = (points != null && points.Count > 0 && cursorSampleIndex >= 0 && cursorSampleIndex < points.Count)
			? points[cursorSampleIndex]
			: CursorPoint;
		if (cursorPoint.HasValue)
		{
			Point p = cursorPoint.Value;
			double px = cx + p.X * pix;
			double py = cy + p.Y * pix;
			// The cursor is at least 7 px and four times the dot radius; 3 px dots give a 12 px
			// cursor. It is not culled against the plot square, unlike the dots.
			double cursorRadius = Math.Max(dotRadius * 4.0, 7.0);

			switch (CursorStyle)
			{
				case FrictionCircleCursorStyle.SimpleBall:
					SolidColorBrush cursorBrush = new SolidColorBrush(CursorColor);
					cursorBrush.Freeze();
					dc.DrawEllipse(cursorBrush, null, new Point(px, py), cursorRadius, cursorRadius);
					break;
				case FrictionCircleCursorStyle.AlphaBall:
					System.Windows.Media.Color c = CursorColor;
					// Alpha is fixed at 128 whatever CursorColor's own alpha is.
					SolidColorBrush alphaBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(128, c.R, c.G, c.B));
					alphaBrush.Freeze();
					dc.DrawEllipse(alphaBrush, null, new Point(px, py), cursorRadius, cursorRadius);
					break;
				case FrictionCircleCursorStyle.Cross:
					Pen crossPen = new Pen(new SolidColorBrush(CursorColor), 2.5);
					crossPen.Freeze();
					// The two diagonals span a square 2 * cursorRadius wide centred on the sample.
					// An enum value outside these three cases draws no cursor.
					dc.DrawLine(crossPen, new Point(px - cursorRadius, py - cursorRadius), new Point(px + cursorRadius, py + cursorRadius));
					dc.DrawLine(crossPen, new Point(px + cursorRadius, py - cursorRadius), new Point(px - cursorRadius, py + cursorRadius));
					break;
			}
		}
	}

	/// <summary>Rounds a raw ring step up to a 1/2/2.5/5/10 × 10^n "nice" value (result
	/// never less than <paramref name="rough"/>).</summary>
	private static double NiceStep(double rough)
	{
		// Non-positive, NaN or infinite input returns 1 so the ring loops still advance.
		if (rough <= 0 || double.IsNaN(rough) || double.IsInfinity(rough))
		{
			return 1.0;
		}
		// Example: rough 0.5333 gives magnitude 0.1 and fraction 5.333, which rounds up to 10, for
		// a step of 1.0; inputs below 1 produce negative exponents here.
		double magnitude = Math.Pow(10, Math.Floor(Math.Log10(rough)));
		double fraction = rough / magnitude;
		double nice;
		if (fraction <= 1.0)
		{
			nice = 1.0;
		}
		else if (fraction <= 2.0)
		{
			nice = 2.0;
		}
		else if (fraction <= 2.5)
		{
			nice = 2.5;
		}
		else if (fraction <= 5.0)
		{
			nice = 5.0;
		}
		else
		{
			nice = 10.0;
		}
		return nice * magnitude;
	}

	/// <summary>Returns <paramref name="color"/> with its alpha scaled by <see cref="DotOpacity"/>.</summary>
	private static System.Windows.Media.Color WithDotOpacity(System.Windows.Media.Color color) =>
		System.Windows.Media.Color.FromArgb((byte)Math.Round(color.A * DotOpacity), color.R, color.G, color.B);

	/// <summary>
	/// Maps each sample from G to pixels with the same centre and scale used for the hull and
	/// cursor.
	/// </summary>
	private static void DrawDots(DrawingContext dc, IList<Point> points, Brush brush, double dotRadius,
		double ox, double oy, double scale, Rect plotRect)
	{
		foreach (Point sample in points)
		{
			double x = ox + sample.X * scale;
			double y = oy + sample.Y * scale;
			// Culling is against the square around the disc, widened by one dot radius, so partly
			// visible edge dots are kept. Points in the square's corners outside the circle are
			// still drawn.
			if (x < plotRect.Left - dotRadius || x > plotRect.Right + dotRadius ||
				y < plotRect.Top - dotRadius || y > plotRect.Bottom + dotRadius)
			{
				continue;
			}
			dc.DrawEllipse(brush, null, new Point(x, y), dotRadius, dotRadius);
		}
	}

	/// <summary>
	/// The anchor is treated as the point named by the alignments: Center centres on it, Right or
	/// Bottom ends at it, and any other value starts at it.
	/// </summary>
	private static void DrawLabel(DrawingContext dc, Typeface typeface, double dpi, System.Windows.Media.Brush brush, string text,
		Point anchor, System.Windows.HorizontalAlignment hAlign, System.Windows.VerticalAlignment vAlign)
	{
		FormattedText ft = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, AxisLabelFontSize, brush, dpi);
		// Example: 60 px wide text centred on x = 200 is drawn from x = 170.
		double x = hAlign == System.Windows.HorizontalAlignment.Center ? anchor.X - ft.Width / 2.0 :
			hAlign == System.Windows.HorizontalAlignment.Right ? anchor.X - ft.Width : anchor.X;
		double y = vAlign == System.Windows.VerticalAlignment.Center ? anchor.Y - ft.Height / 2.0 :
			vAlign == System.Windows.VerticalAlignment.Bottom ? anchor.Y - ft.Height : anchor.Y;
		dc.DrawText(ft, new Point(x, y));
	}

	private static void DrawRotatedLabel(DrawingContext dc, Typeface typeface, double dpi, System.Windows.Media.Brush brush, string text,
		Point center, double rotationDegrees)
	{
		FormattedText ft = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, AxisLabelFontSize, brush, dpi);
		// The text is centred on the rotation pivot, so after rotating it stays centred on that
		// point. Pop must follow so the rotation does not leak into later drawing.
		dc.PushTransform(new RotateTransform(rotationDegrees, center.X, center.Y));
		dc.DrawText(ft, new Point(center.X - ft.Width / 2.0, center.Y - ft.Height / 2.0));
		dc.Pop();
	}
}
