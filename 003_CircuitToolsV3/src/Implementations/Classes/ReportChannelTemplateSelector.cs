using System.Windows;
using System.Windows.Controls;

namespace CircuitToolsV3.Implementations.Classes;

#nullable disable
public class ReportChannelTemplateSelector : DataTemplateSelector
{
  public override DataTemplate SelectTemplate(object item, DependencyObject dependencyObject)
  {
    if (!(dependencyObject is FrameworkElement frameworkElement))
      return (DataTemplate) null;
    return item is LibrarySectionModel ? frameworkElement.FindResource((object) "LibrarySectionTemplate") as DataTemplate : frameworkElement.FindResource((object) "LibraryChannelTemplate") as DataTemplate;
  }
}
