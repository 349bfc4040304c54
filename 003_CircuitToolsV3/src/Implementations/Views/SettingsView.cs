/*
 * Shows the settings window over the main window, bound to the settings service's view model, and
 * closes it when the shared routed command fires. On close, it sends a message. If the view model
 * recommends a restart, it also tells the user, relaunches the executable through a delayed
 * command shell and shuts down.
 */
using System.Windows;
using System.Windows.Input;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.ViewModels;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Implementations.Services;
using CircuitToolsV3.Interfaces.Services;
using Melmevo.Utilities;
using System.Diagnostics;

namespace CircuitToolsV3.Implementations.Views;

/// <summary>
/// Interaction logic for SettingsView.xaml
/// </summary>
public partial class SettingsView : Window
{
    /// <summary>
    /// Static command to allow other Views to close this one
    /// </summary>
    public static readonly RoutedCommand CloseSettingsCommand = new();

    public SettingsView()
    {
        InitializeComponent();
        // The Closed handler later reads this back as ISettingsViewModel to decide on a restart.
        DataContext = IServiceHelper.GetService<ISettingsService>().GetSettingsViewModel();
        Owner = Application.Current.MainWindow;
        // The track report holds its lap selection while the settings are open.
        IServiceHelper.Send(PreventLapSelectionMessage.Create(true));
    }

    private void CloseSettingsCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        // Closing raises Closed, so the restart check runs however the window is closed.
        Close();
    }

    private void MainControl_Closed(object? sender, EventArgs e)
    {
        IServiceHelper.Send(SettingsVisibilityMessage.Create(false));
        IServiceHelper.Send(PreventLapSelectionMessage.Create(false));

        if (DataContext is ISettingsViewModel viewModel && viewModel.IsRestartRecommended)
        {
            _ = MessageBox.Show(Application.Current.MainWindow, LocalizationService.Instance["RestartRequired"], LocalizationService.Instance["RestartRequiredTitle"], MessageBoxButton.OK, MessageBoxImage.Information);
            RestartApplication();
        }
    }

    private void RestartApplication()
    {
        try
        {
            var exePath = Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty;
            // The shell waits two seconds before starting the executable, giving this instance
            // time to exit first.
            Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/C timeout /t 2 /nobreak > nul && \"{exePath}\"",
                UseShellExecute = false,
                CreateNoWindow = true
            });

            // Skipped if starting the shell throws, so the application keeps running and the error
            // is only logged.
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            _ = RLLogger.GetLogger().LogException(ex, false);
        }
    }
}
