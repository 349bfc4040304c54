using System.Windows;
using System.Windows.Controls;

namespace CircuitToolsV3.Implementations.Classes;

public class ReportSourceItemTemplateSelector : DataTemplateSelector
{
    /// <inheritdoc />
    public override DataTemplate SelectTemplate(object item, DependencyObject dependencyObject)
    {
        if (dependencyObject is not FrameworkElement element)
            return null;
        if (item is not ReportSourceBase { IsHeading: true })
            return element.FindResource("ReportSourceChannelTemplate") as DataTemplate;
        return element.FindResource("ReportSourceHeadingTemplate") as DataTemplate;
    }
}
