/*
 * Makes WPF look up this control's default style under its own type rather than the one inherited
 * from UserControl.
 */
using System.Windows;
using System.Windows.Controls;

namespace CircuitToolsV3.Implementations.Controls;

public partial class MapContextInfoControl : UserControl
{
    static MapContextInfoControl()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(MapContextInfoControl), new FrameworkPropertyMetadata(typeof(MapContextInfoControl)));
    }
}
