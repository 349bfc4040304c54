/*
 * Opens the up-to-date window modally over an optional owner, shows the given text, and returns
 * once the user closes it.
 */
using System.Windows;

namespace Melmevo.AutoUpdate.Wpf;

public static class UpToDateDialog
{
    /// <summary>
    /// Show a modal dialog when there are no updates available.
    /// </summary>
    public static void Show(Window? owner, string message)
    {
        var dialog = new UpToDateView
        {
            Owner = owner,
            Message = message ?? string.Empty
        };
        dialog.ShowDialog();
    }
}
