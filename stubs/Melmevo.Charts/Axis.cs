// Plain stand-in written for this project: a chart axis. It keeps the full (absolute) range of the
// data and the range shown, and raises DisplayedRangeChanged when the shown range changes.
using System.Windows;
using System.Windows.Controls;
using Melmevo.DataTypes;

namespace Melmevo.Charts;

public class Axis : Control
{
    public static readonly RoutedEvent DisplayedRangeChangedEvent = EventManager.RegisterRoutedEvent(
        "DisplayedRangeChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(Axis));

    public static readonly DependencyProperty OrientationProperty = DependencyProperty.Register(
        nameof(Orientation), typeof(Orientation), typeof(Axis), new PropertyMetadata(Orientation.Horizontal));

    public static readonly DependencyProperty DisplayedRangeProperty = DependencyProperty.Register(
        nameof(DisplayedRange), typeof(Range<double>), typeof(Axis),
        new PropertyMetadata(default(Range<double>), (d, _) => ((Axis)d).RaiseEvent(new RoutedEventArgs(DisplayedRangeChangedEvent, d))));

    public static readonly DependencyProperty AbsoluteRangeProperty = DependencyProperty.Register(
        nameof(AbsoluteRange), typeof(Range<double>), typeof(Axis), new PropertyMetadata(default(Range<double>)));

    public event RoutedEventHandler DisplayedRangeChanged
    {
        add => AddHandler(DisplayedRangeChangedEvent, value);
        remove => RemoveHandler(DisplayedRangeChangedEvent, value);
    }

    public Orientation Orientation
    {
        get => (Orientation)GetValue(OrientationProperty);
        set => SetValue(OrientationProperty, value);
    }

    /// <summary>The range shown; an empty range (minimum equal to maximum) means the whole absolute range.</summary>
    public Range<double> DisplayedRange
    {
        get => (Range<double>)GetValue(DisplayedRangeProperty);
        set => SetValue(DisplayedRangeProperty, value);
    }

    /// <summary>The range of all the data on this axis.</summary>
    public Range<double> AbsoluteRange
    {
        get => (Range<double>)GetValue(AbsoluteRangeProperty);
        set => SetValue(AbsoluteRangeProperty, value);
    }

    /// <summary>The range actually shown: the displayed range, or the absolute range when none is set.</summary>
    public Range<double> ActualRange => DisplayedRange.Max > DisplayedRange.Min ? DisplayedRange : AbsoluteRange;

    /// <summary>Axis units per device-independent pixel along the axis; 0 before layout.</summary>
    public double PixelValue
    {
        get
        {
            double length = Orientation == Orientation.Horizontal ? ActualWidth : ActualHeight;
            return length > 0 ? (ActualRange.Max - ActualRange.Min) / length : 0;
        }
    }

    public static readonly DependencyProperty CursorValueToDisplayProperty = DependencyProperty.Register(
        nameof(CursorValueToDisplay), typeof(double), typeof(Axis), new PropertyMetadata(0.0));

    /// <summary>The cursor position on this axis, in axis units, that the axis labels.</summary>
    public double CursorValueToDisplay
    {
        get => (double)GetValue(CursorValueToDisplayProperty);
        set => SetValue(CursorValueToDisplayProperty, value);
    }

    public void SetRanges(Range<double> absoluteRange, Range<double> displayedRange)
    {
        AbsoluteRange = absoluteRange;
        DisplayedRange = displayedRange;
    }
}
