/*
 * Shows the settings window over the main window, using the view model from the settings service,
 * and closes it through a routed command. When the window closes it announces that settings are
 * hidden. If the view model recommends a restart, it tells the user, starts a delayed relaunch of
 * the same executable and shuts the application down.
 */
#nullable enable
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Implementations.Services;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using Melmevo.Utilities;

namespace CircuitToolsV3.Implementations.Views;

public partial class SettingsView : Window
{
    /// <summary>
    /// Gets the close settings command.
    /// </summary>
    public static readonly RoutedCommand CloseSettingsCommand = new RoutedCommand();

    /// <summary>Initializes a new instance of the <see cref="SettingsView"/> class.</summary>
    public SettingsView()
    {
        InitializeComponent();

        // Attach our view model.
        DataContext = IServiceHelper.GetService<ISettingsService>().GetSettingsViewModel();
        // Setting the owner keeps this window in front of the main window and minimises it along
        // with it.
        Owner = Application.Current.MainWindow;
    }

    #region Event handlers

    /// <summary>
    /// Handles the close settings command.
    /// </summary>
    /// <param name="sender">
    /// The sender.
    /// </param>
    /// <param name="executedRoutedEventArgs">
    /// The executed routed event args.
    /// </param>
    private void OnCloseSettingsCommandExecuted(object sender, ExecutedRoutedEventArgs executedRoutedEventArgs)
    {
        // Closing the window raises Closed, so the visibility message and restart check in
        // OnClosed follow this command as well.
        Close();
    }

    /// <summary>Called when the window has been closed.</summary>
    /// <param name="sender">The object from which the event has been called.</param>
    /// <param name="e">Event Arguments</param>
    /// <remarks>
    /// Notifies the application that the settings are no longer visible and,
    /// if required, restarts the application.
    /// </remarks>
    private void OnClosed(object sender, EventArgs e)
    {
        // The hidden notice goes out before the restart check, so listeners hear it even when the
        // application is about to shut down.
        IServiceHelper.Send(SettingsVisibilityMessage.Create(false));

        // Alert the user that the application is about to restart
        if (DataContext is ISettingsViewModel { IsRestartRecommended: true })
        {
            // The message box blocks until the user presses OK, so the relaunch only starts after
            // the notice has been acknowledged.
            MessageBox.Show(Application.Current.MainWindow, LocalizationService.Instance["RestartRequired"],
                LocalizationService.Instance["RestartRequiredTitle"], MessageBoxButton.OK, MessageBoxImage.Information);
            RestartApplication();
        }
    }

    private void RestartApplication()
    {
        try
        {
            var exePath = Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty;
            // cmd.exe waits two seconds with no visible window and then runs the current
            // executable. This gives this process time to shut down before the new instance
            // starts, and the quotes keep a path with spaces intact.
            Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/C timeout /t 2 /nobreak > nul && \"" + exePath + "\"",
                UseShellExecute = false,
                CreateNoWindow = true
            });

            // Shutdown is reached only if the helper process started; if starting it throws, the
            // exception is logged and the application keeps running without a restart.
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            RLLogger.GetLogger().LogException(ex, false);
        }
    }

    #endregion
}
