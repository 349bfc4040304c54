/*
 * Message boxes for errors and information. The contract is the one the device-settings library
 * declares (004, VBoxHdLite.IDialogService), declared here again so the program does not depend on
 * that library for one interface.
 */
using System.Windows;

namespace CircuitToolsV3.Interfaces.Services
{
    public interface IDialogService
    {
        MessageBoxResult ShowError(string message, string title, MessageBoxButton buttonTypes = MessageBoxButton.OK);
        MessageBoxResult ShowError(System.Exception error, string title, MessageBoxButton buttonTypes = MessageBoxButton.OK);
        MessageBoxResult ShowMessage(string message, string title, MessageBoxButton buttonTypes = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.None);
    }
}
