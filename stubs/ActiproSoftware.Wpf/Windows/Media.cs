// Plain stand-in written for this project: visual tree helpers.
using System.Windows;
using System.Windows.Media;

namespace ActiproSoftware.Windows.Media;

public static class VisualTreeHelperExtended
{
    /// <summary>Every descendant of type T in the visual tree, depth first.</summary>
    public static IEnumerable<T> GetAllDescendants<T>(this DependencyObject root) where T : DependencyObject
    {
        if (root == null)
            yield break;

        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T match)
                yield return match;
            foreach (var descendant in GetAllDescendants<T>(child))
                yield return descendant;
        }
    }
}
