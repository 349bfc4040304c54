/*
 * A partial user control whose only logic is loading its markup.
 */
using System.Windows.Controls;

namespace CircuitToolsV3.Implementations.Controls
{
    public partial class LanguageSelector : UserControl
    {
        public LanguageSelector()
        {
            // Without this call, the control shows nothing.
            InitializeComponent();
        }
    }
}
