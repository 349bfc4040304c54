using System.Collections.Generic;

namespace CircuitToolsV3.Interfaces.ViewModels
{
    /// <summary>
    /// Provides properties to allow files in a source folder to be transferred to a destination folder
    /// </summary>
    public interface IFileTransferViewModel : IFontSize
    {
        /// <summary>
        /// Window title
        /// </summary>
        string WindowTitle { get; set; }
        /// <summary>
        /// Source folder path
        /// </summary>
        string SourceFolderPath { get; set; }
        /// <summary>
        /// Destination folder path
        /// </summary>
        string DestinationFolderPath { get; set; }
        /// <summary>
        /// Today's folder name - modifiable to support previous folder selection
        /// </summary>
        string TodaysFolderName { get; set; }
        /// <summary>
        /// Circuit name - populated by parsing DBN files, persists once populated (unless reset/new destination folder)
        /// </summary>
        string CircuitName { get; set; }
        /// <summary>
        /// Session folder name - modifiable
        /// </summary>
        string SessionFolderName { get; set; }
        /// <summary>
        /// Number of .vbo files to transfer - obtained once during analysis of source directory - decremented on transfer progress
        /// </summary>
        int VboFileCount { get; set; }
        /// <summary>
        /// Number of .dbn files to transfer - obtained once during analysis of source directory - decremented on transfer progress
        /// </summary>
        int DbnFileCount { get; set; }
        /// <summary>
        /// Number of .avi files to transfer - obtained once during analysis of source directory - decremented on transfer progress
        /// </summary>
        int AviFileCount { get; set; }
        /// <summary>
        /// Number of .mp4 files to transfer - obtained once during analysis of source directory - decremented on transfer progress
        /// </summary>
        int Mp4FileCount { get; set; }
        /// <summary>
        /// Total size in bytes for all files of all file types selected for transfer - decremented on transfer progress
        /// </summary>
        long TotalFileSize { get; set; }
        /// <summary>
        /// Top level set of all file paths discovered during analysis of source directory - obtained once for remainder of transfer
        /// Inner level created by LINQ group by operation on file extension - obtained once for remainder of transfer
        /// </summary>
        List<IEnumerable<string>> FileGroupData { get; set; }
        /// <summary>
        /// Progress bar maximum value
        /// </summary>
        double ProgressMaximum { get; set; }
        /// <summary>
        /// Progress bar current value
        /// </summary>
        double ProgressValue { get; set; }
        /// <summary>
        /// Progress bar text description
        /// </summary>
        string ProgressText { get; set; }
        /// <summary>
        /// Progress bar filename display - displayed below progress bar
        /// </summary>
        string ProgressFilename { get; set; }
        /// <summary>
        /// Lock object used for all async data member access
        /// </summary>
        object AccessLock { get; set; }
        /// <summary>
        /// Indicates whether file group data has been analysed - reset when folders changed
        /// </summary>
        bool FileGroupDataCollected { get; set; }
        /// <summary>
        /// Indicates whether the source code is already displaying a dialog - an exception is generated and displayed when file transfers fail with IO exception - otherwise several hundred notification dialogs can be displayed for locked files in the source directory
        /// </summary>
        bool IsDialogDisplayed { get; set; }
        /// <summary>
        /// Destination folder path + . + session folder name
        /// </summary>
        string FullDestinationFolderPath { get; set; }
        /// <summary>
        /// Whether file transfer is in progress
        /// </summary>
        bool IsTransferring { get; set; }
        /// <summary>
        /// Reference to file copy instance - created during file transfer
        /// </summary>
        Melmevo.Utilities.Win.FileCopy FileCopyInstance { get; set; }
        /// <summary>
        /// Whether to delete source files after transferring to destination
        /// </summary>
        bool RemoveSourceFilesAfterTransfer { get; set; }
        /// <summary>
        /// Whether transfer was cancelled - handled within transfer method - control flow instructions used for various tasks
        /// </summary>
        bool TransferWasCancelled { get; set; }
        /// <summary>
        /// List used to store list of file transfer failures for display after transfer, if more than zero
        /// </summary>
        List<string> FileTransferFailures { get; set; }
        /// <summary>
        /// Whether source code is actively resolving circuit name - used to control transfer enabled
        /// </summary>
        bool IsResolvingCircuitName { get; set; }
        /// <summary>
        /// Whether transfer can be performed
        /// </summary>
        bool CanTransfer { get; }
        /// <summary>
        /// Updates session folder name based on date, circuit name and lookup table
        /// </summary>
        void UpdatesSessionFolderName();
    }
}
