/*
 * Code-behind for a user control whose markup draws a one-pixel vertical rule; the constructor
 * only loads that markup.
 */
using System.Windows;
using System.Windows.Controls;
using CircuitToolsV3.Interfaces.Classes;

namespace CircuitToolsV3.Implementations.Controls
{
    /// <summary>
    /// Interaction logic for VerticalSeparator.xaml
    /// </summary>
    public partial class VerticalSeparator : UserControl
    {
        public VerticalSeparator()
        {
            InitializeComponent();
        }
    }
}
