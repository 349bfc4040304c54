// Plain stand-in written for this project: a small window asking for one line of text.
using System.Windows;
using System.Windows.Controls;

namespace Melmevo.Utilities.Win;

public static class InputDialog
{
    /// <summary>The text entered, or null when the dialog is cancelled.</summary>
    public static string Show(string prompt, string title, string defaultText, Window owner = null)
    {
        var textBox = new TextBox { Text = defaultText ?? string.Empty, Margin = new Thickness(0, 8, 0, 8), MinWidth = 280 };
        var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 75, Margin = new Thickness(0, 0, 8, 0) };
        var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 75 };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { ok, cancel } };
        var panel = new StackPanel { Margin = new Thickness(12), Children = { new TextBlock { Text = prompt, TextWrapping = TextWrapping.Wrap }, textBox, buttons } };

        var window = new Window
        {
            Title = title,
            Content = panel,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            Owner = owner,
        };
        ok.Click += (_, _) => window.DialogResult = true;
        window.Loaded += (_, _) => { textBox.Focus(); textBox.SelectAll(); };

        return window.ShowDialog() == true ? textBox.Text : null;
    }
}
