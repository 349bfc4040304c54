/*
 * Asks the user for an output folder, but only when some session has a selected lap, matched by
 * key when lapKey is given. The dialog opens in the directory of that session's Key. It returns
 * the chosen folder, or null if nothing is selected or the dialog is cancelled.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.ViewModels;
using Microsoft.Win32;
using Melmevo.DataTypes;
using WinApplication = System.Windows.Application;
using WinMessageBox = System.Windows.MessageBox;

namespace CircuitToolsV3.Implementations.Classes;

internal static class FileManager
{
    public static string? PickOutputFolder(string? lapKey = null)
    {
        IEnumerable<ISessionViewModel> sessions = IServiceHelper.GetService<ISessionsViewModel>().SessionViewModels;
        ISessionViewModel? firstSelected = sessions.FirstOrDefault(s => s.LapViewModels.Any(l => l.IsSelected && (lapKey is null || l.Key == lapKey)));
        if (firstSelected is null)
        {
            return null;
        }

        var dialog = new OpenFolderDialog
        {
            Title = Properties.Resources.ExportVideoFolderDialogTitle
        };

        string? directory = Path.GetDirectoryName(firstSelected.Key);
        if (!string.IsNullOrEmpty(directory))
        {
            dialog.InitialDirectory = directory;
        }

        // ShowDialog returns a nullable bool, so only an explicit true counts as a choice.
        return dialog.ShowDialog(WinApplication.Current.MainWindow) == true ? dialog.FolderName : null;
    }
}
