/*
 * Shows errors and messages in WPF message boxes, owned by the main window when there is one.
 * It implements the device-settings library's dialog contract (004, VBoxHdLite.IDialogService).
 */
using System;
using System.Windows;
using VBoxHdLite;

namespace CircuitToolsV3.Implementations.Services;

public class DialogService : IDialogService
{
    public MessageBoxResult ShowError(string message, string title, MessageBoxButton buttonTypes = MessageBoxButton.OK)
    {
        return Show(message, title, buttonTypes, MessageBoxImage.Error);
    }

    /// <summary>
    /// Shows the innermost exception's message, which is usually the root cause.
    /// </summary>
    public MessageBoxResult ShowError(Exception error, string title, MessageBoxButton buttonTypes = MessageBoxButton.OK)
    {
        return Show(error.GetBaseException().Message, title, buttonTypes, MessageBoxImage.Error);
    }

    public MessageBoxResult ShowMessage(string message, string title, MessageBoxButton buttonTypes = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.None)
    {
        return Show(message, title, buttonTypes, image);
    }

    private static MessageBoxResult Show(string message, string title, MessageBoxButton buttonTypes, MessageBoxImage image)
    {
        var owner = Application.Current?.MainWindow;
        return owner is { IsLoaded: true }
            ? MessageBox.Show(owner, message, title, buttonTypes, image)
            : MessageBox.Show(message, title, buttonTypes, image);
    }
}
