/*
 * The graph's detailed legend (see the XAML). Its outer border gets an explicit size, worked out
 * from its items on each measure, because SectorBarChartControl reads that size to place the
 * legend above the graph.
 */
using System.Windows;
using System.Windows.Controls;

namespace CircuitToolsV3.Implementations.Controls;

public partial class CtDetailedLegend : UserControl
{
    public CtDetailedLegend()
    {
        InitializeComponent();
    }

    protected override Size MeasureOverride(Size constraint)
    {
        LegendItems.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var frame = OuterBorder.BorderThickness;
        var padding = OuterBorder.Padding;
        OuterBorder.Width = LegendItems.DesiredSize.Width + frame.Left + frame.Right + padding.Left + padding.Right;
        OuterBorder.Height = LegendItems.DesiredSize.Height + frame.Top + frame.Bottom + padding.Top + padding.Bottom;
        return base.MeasureOverride(constraint);
    }
}
