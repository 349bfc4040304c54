// A replacement written for this project: the outside file-dialog library cannot be had.
namespace Melmevo.FileRoutines.Win
{
    using System;
    using System.Collections.Generic;
    using Melmevo.DataSource;
    using Microsoft.Win32;

    /// <summary>Saves and loads split files through the standard file dialogs.</summary>
    public static class SplitFile
    {
        private const string Filter = "Split files (*.spl)|*.spl|All files (*.*)|*.*";

        /// <summary>Asks where to save, then writes the gates there; nothing happens when the dialog is cancelled.</summary>
        public static void Save(List<SplitPoint> splitPoints)
        {
            var dialog = new SaveFileDialog { Filter = Filter, DefaultExt = ".spl", AddExtension = true };
            if (dialog.ShowDialog() == true)
            {
                Melmevo.FileRoutines.SplitFile.Save(dialog.FileName, splitPoints ?? new List<SplitPoint>());
            }
        }

        /// <summary>
        /// Asks for a split file and calls back with its gates; a cancelled dialog calls back with
        /// no gates (null).
        /// </summary>
        public static void Load(Action<Melmevo.FileRoutines.SplitFile.LoadCompleteEventArgs> loadComplete)
        {
            var dialog = new OpenFileDialog { Filter = Filter, CheckFileExists = true };
            var result = dialog.ShowDialog() == true
                ? new Melmevo.FileRoutines.SplitFile.LoadCompleteEventArgs(dialog.FileName, Melmevo.FileRoutines.SplitFile.Load(dialog.FileName))
                : new Melmevo.FileRoutines.SplitFile.LoadCompleteEventArgs(null, null);
            loadComplete?.Invoke(result);
        }
    }
}
