/*
 * Code-behind for the up-to-date window: Message reads and writes the text block directly, and the
 * button closes the window.
 */
using System.Windows;

namespace Melmevo.AutoUpdate.Wpf;

public partial class UpToDateView : Window
{
    public UpToDateView()
    {
        InitializeComponent();
    }

    public string Message
    {
        get => MessageText.Text;
        set => MessageText.Text = value;
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
