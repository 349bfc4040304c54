/*
 * Declares message-box dialogs that return the user's choice. An error can be given as text or as
 * an exception, and each call shows an OK button unless told otherwise.
 */
using System;
using System.Windows;

namespace VBoxHdLite
{
    public interface IDialogService
    {
        MessageBoxResult ShowError(string message, string title, MessageBoxButton buttonTypes = MessageBoxButton.OK);
        MessageBoxResult ShowError(System.Exception error, string title, MessageBoxButton buttonTypes = MessageBoxButton.OK);
        MessageBoxResult ShowMessage(string message, string title, MessageBoxButton buttonTypes = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.None);
    }
}
