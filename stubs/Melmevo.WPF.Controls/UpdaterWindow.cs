// Plain stand-in written for this project: the legacy updater's window. It shows what an update
// check found and lets the user keep or turn off automatic checks; it downloads and installs
// nothing (the legacy update server cannot be had; the update library in 001/002 does installs).
using System.Windows;
using System.Windows.Controls;
using Melmevo.Core.Updater;

namespace Melmevo.WPF.Controls;

public class UpdaterWindow : Window
{
    private readonly CheckBox automaticCheckBox = new() { Content = "Check for updates automatically", Margin = new Thickness(0, 8, 0, 8) };
    private readonly TextBlock statusText = new() { TextWrapping = TextWrapping.Wrap };
    private readonly List<string> offered;
    private readonly string error;

    /// <summary>A window for the result of one update check (null when no check was made).</summary>
    public UpdaterWindow(CheckForUpdates.Result result, Window owner)
        : this(result?.AppAndPlugins, result?.Settings, result?.HelpPages, owner)
    {
        error = result?.HasError == true ? result.ErrorMessage : null;
    }

    /// <summary>A window for the application and plug-in, settings and help-page updates found.</summary>
    public UpdaterWindow(IEnumerable<string> appAndPlugins, IEnumerable<string> settings, IEnumerable<string> helpPages, Window owner)
    {
        offered = new[] { appAndPlugins, settings, helpPages }.Where(names => names != null).SelectMany(names => names).ToList();
        Owner = owner;
        Title = "Updates";
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var close = new Button { Content = "Close", IsCancel = true, IsDefault = true, MinWidth = 75, HorizontalAlignment = HorizontalAlignment.Right };
        close.Click += (_, _) => Close();
        Content = new StackPanel { Margin = new Thickness(12), MinWidth = 320, Children = { statusText, automaticCheckBox, close } };

        Loaded += (_, _) => statusText.Text = UpToDate ? "The software is up to date." : DescribeOffered();
    }

    public bool UpToDate { get; set; }

    public bool UpdatesPreChecked { get; set; }

    public bool AutomaticShutDown { get; set; }

    public bool DontShutDownAfterInstall { get; set; }

    public bool DisplayCurrentVersionRevision { get; set; }

    public bool CheckForUpdatesAutomatically
    {
        get => automaticCheckBox.IsChecked == true;
        set => automaticCheckBox.IsChecked = value;
    }

    /// <summary>
    /// Shows the circuit-database update found by a check; the user's choice about automatic checks
    /// is written back to checkForUpdatesAutomatically.
    /// </summary>
    public static void CheckCircuitDatabaseCallback(CheckForUpdates.Result result, Window owner, ref bool checkForUpdatesAutomatically)
    {
        var window = new UpdaterWindow(result, owner) { CheckForUpdatesAutomatically = checkForUpdatesAutomatically, UpdatesPreChecked = true };
        window.ShowDialog();
        checkForUpdatesAutomatically = window.CheckForUpdatesAutomatically;
    }

    private string DescribeOffered()
    {
        if (offered.Count > 0)
            return "Updates available:" + Environment.NewLine + string.Join(Environment.NewLine, offered);
        return error ?? "No updates were found.";
    }
}
