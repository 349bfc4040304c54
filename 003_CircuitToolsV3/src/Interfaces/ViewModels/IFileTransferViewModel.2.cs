/*
 * Declares the state a file transfer view model exposes: source and destination paths, file counts
 * by type, total size, progress values, a FileCopy instance, and the cancellation and failure
 * results.
 */
using System.Collections.Generic;
using Melmevo.Utilities.Win;

namespace CircuitToolsV3.Interfaces.ViewModels
{
    public interface IFileTransferViewModel : IFontSize
    {
        string WindowTitle { get; set; }
        string SourceFolderPath { get; set; }
        string DestinationFolderPath { get; set; }
        string TodaysFolderName { get; set; }
        string CircuitName { get; set; }
        string SessionFolderName { get; set; }
        int VboFileCount { get; set; }
        int DbnFileCount { get; set; }
        int AviFileCount { get; set; }
        int Mp4FileCount { get; set; }
        /// <summary>
        /// A long, so byte totals above the int range still fit.
        /// </summary>
        long TotalFileSize { get; set; }
        List<IEnumerable<string>> FileGroupData { get; set; }
        double ProgressMaximum { get; set; }
        double ProgressValue { get; set; }
        string ProgressText { get; set; }
        string ProgressFilename { get; set; }
        /// <summary>
        /// A plain object of the kind a C# lock statement takes; code locking on it shares one
        /// monitor only while the same instance is kept, and the property is settable.
        /// </summary>
        object AccessLock { get; set; }
        bool FileGroupDataCollected { get; set; }
        bool IsDialogDisplayed { get; set; }
        string FullDestinationFolderPath { get; set; }
        bool IsTransferring { get; set; }
        FileCopy FileCopyInstance { get; set; }
        bool RemoveSourceFilesAfterTransfer { get; set; }
        
        bool TransferWasCancelled { get; set; }
        
        /// <summary>
        /// Failures are gathered as a list of strings rather than signalled by a single flag.
        /// </summary>
        List<string> FileTransferFailures { get; set; }
        
        void UpdatesSessionFolderName();
    }
}
