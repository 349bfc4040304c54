// Plain stand-in written for this project: the report chart control and the chart enums.
using System.Windows.Controls;

namespace ActiproSoftware.Windows.Controls.Charts;

/// <summary>An empty chart surface; series are not drawn by the stand-in.</summary>
public class XYChart : Control
{
}

public enum LabelVisibility
{
    Auto,
    Always,
    Never,
}

public enum LegendVerticalPosition
{
    Top,
    Center,
    Bottom,
}

public enum LegendHorizontalPosition
{
    Left,
    Center,
    Right,
}
