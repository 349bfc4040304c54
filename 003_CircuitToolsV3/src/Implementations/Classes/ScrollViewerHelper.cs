/*
 * Lets a UI element scroll its nearest enclosing ScrollViewer with the mouse wheel. Setting the
 * attached bool to true hooks the element's PreviewMouseWheel, and setting it to false unhooks it.
 * Each wheel event then walks up the visual tree to the first ScrollViewer ancestor and scrolls it
 * by one line.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CircuitToolsV3.Implementations.Classes;

public static class ScrollViewerHelper
{
    public static readonly DependencyProperty EnableMouseScrollProperty =
        DependencyProperty.RegisterAttached("EnableMouseWheel", typeof(bool),
            typeof(ScrollViewerHelper), new PropertyMetadata(false, OnEnableMouseWheelChanged));

    public static void SetEnableMouseWheel(DependencyObject element, bool value)
    {
        element.SetValue(EnableMouseScrollProperty, value);
    }
    public static bool GetEnableMouseWheel(DependencyObject element)
    {
        return (bool)element.GetValue(EnableMouseScrollProperty);
    }

    private static void OnEnableMouseWheelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Targets that are not UIElements are ignored, so the property has no effect on them.
        if (d is not UIElement uiElement) return;

        if ((bool)e.NewValue)
        {
            uiElement.PreviewMouseWheel += OnPreviewMouseWheel;
        }
        else
        {
            uiElement.PreviewMouseWheel -= OnPreviewMouseWheel;
        }
    }

    private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not DependencyObject uiElement) return;

        // The search starts at the visual parent, so an element that is itself a ScrollViewer
        // scrolls the next ScrollViewer above it.
        var scrollViewer = FindParentScrollViewer(uiElement);
        if (scrollViewer == null) return;

        // Only the sign of the delta counts. A delta of -120 or -360 gives one LineDown, and any
        // delta of zero or more gives one LineUp.
        if (e.Delta < 0)
        {
            scrollViewer.LineDown();
        }
        else
        {
            scrollViewer.LineUp();
        }

        // Marking the event handled stops later wheel handlers, including the ScrollViewer's own,
        // from scrolling a second time.
        e.Handled = true;
    }

    private static ScrollViewer? FindParentScrollViewer(DependencyObject? uiElement)
    {
        if (uiElement == null) return null;

        var parent = VisualTreeHelper.GetParent(uiElement);

        while (parent != null && parent is not ScrollViewer)
        {
            parent = VisualTreeHelper.GetParent(parent);
        }

        return parent as ScrollViewer;
    }
}
