/*
 * Holds the bindable state for a dialog that browses a source folder and copies its files to a
 * destination, notifying bound views through ObservableObject.SetProperty. Setting
 * SourceFolderPath works out what kind of drive the path is on. For a removable drive it shows the
 * transfer panel and broadcasts the path as a FolderPathChangedMessage. DestinationFolderPath and
 * TodaysFolderName together locate a day folder, which is scanned for Session_NN subfolders to
 * propose the next session name. File counts, sizes, progress values, failures and flags are set
 * from outside; this class stores them, raises change notifications, and derives CanTransfer from
 * two of the flags.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using ActiproSoftware.Windows.Controls.Shell;
using CircuitTools;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Implementations.Models;
using CircuitToolsV3.Interfaces;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.ViewModels;
using Melmevo.DataSource;
using Melmevo.MapsLibrary;
using Melmevo.Utilities.Win;
using ActiproSoftware.Shell;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CircuitToolsV3.Implementations.ViewModels;

public class FileOpenAndTransferViewModel : ObservableObject, IFileOpenAndTransferViewModel
{
    /// <summary>
    /// Backing fields for the notifying properties below; the property setters write them through
    /// SetProperty so that bindings are told of changes.
    /// </summary>
    private string windowTitleBackingField = string.Empty;

    private string sourceFolderPathBackingField = string.Empty;
    private string destinationFolderPathBackingField = string.Empty;
    private string todaysFolderNameBackingField = string.Empty;
    private string circuitNameBackingField = string.Empty;
    private string sessionFolderNameBackingField = string.Empty;
    private int vboFileCountBackingField;
    private int dbnFileCountBackingField;
    private int aviFileCountBackingField;
    private int mp4FileCountBackingField;
    private long totalFileSizeBackingField;
    private List<IEnumerable<string>> fileGroupDataBackingField = [];
    private double progressMaximumBackingField;
    private double progressValueBackingField;
    private string progressTextBackingField = string.Empty;
    private string progressFilenameBackingField = string.Empty;
    private object accessLockBackingField = new();
    private bool fileGroupDataCollectedBackingField;
    private bool isDialogDisplayedBackingField;
    private string fullDestinationFolderPathBackingField = string.Empty;
    private bool isTransferringBackingField;
    private FileCopy fileCopyInstanceBackingField = new();
    private bool removeSourceFilesAfterTransferBackingField;
    private bool transferWasCancelledBackingField;
    private List<string> fileTransferFailuresBackingField = [];

    private ObservableCollection<FileOpenAndTransferFileViewModel> fileItems = [];

    /// <summary>
    /// Hidden until SourceFolderPath resolves to a removable drive.
    /// </summary>
    private Visibility transferPanelVisibility = Visibility.Hidden;
    private const int ExpandedCheckboxColumnWidth = 0;

    private ShellObjectViewModel selectedObject;
    private List<ShellObjectViewModel> selectedObjects = new();
    private int checkboxColumnWidth;
    private string selectedItemsDisplayText = string.Empty;
    private IShellObject sourceFolder;
    private Visibility renameVisibility = Visibility.Hidden;
    private SessionInformationViewModel sessionInformationViewModel;

    public string WindowTitle
    {
        get => windowTitleBackingField;
        set => SetProperty(ref windowTitleBackingField, value);
    }

    public IVboOpenDialogueSettings IVboOpenDialogueSettings { get; set; } = new VboOpenDialogueSettings();
    public IShellObject SourceFolder
    {
        get => sourceFolder;
        set
        {
            if (SetProperty(ref sourceFolder, value))
            {
                // Automatically update SourceFolderPath when SourceFolder changes
                SourceFolderPath = sourceFolder?.FileSystemPath ?? string.Empty;
            }
        }
    }
    
    public string SourceFolderPath
    {
        get => sourceFolderPathBackingField;
        set
        {
            // Leaves early when the path is unchanged, so the drive lookup and the message run
            // once per distinct path.
            if (!SetProperty(ref sourceFolderPathBackingField, value))
                return;
            // Empty paths and virtual shell locations, whose parsing names contain a "::{...}"
            // segment, have no drive root to inspect, so the transfer panel is hidden.
            if (string.IsNullOrEmpty(value) || Regex.IsMatch(value, @"::\{[\w\-]+\}"))
            {
                TransferPanelVisibility = Visibility.Hidden;
                CheckboxColumnWidth = 0;
                return;
            }
            // For example, "C:\Data\Run" gives "C:\", and a UNC path such as "\\server\share\dir"
            // gives "\\server\share".
            var root = Directory.GetDirectoryRoot(value);
            DriveType driveType = DriveType.Unknown;
            // The pattern needs a backslash followed by at least one more character.
            // "\\server\share" matches and is treated as network, while "C:\" ends in its
            // backslash and falls through to DriveInfo.
            if (Regex.IsMatch(root, @"\\.+"))
            {
                driveType = DriveType.Network;
            }
            else
            {
                driveType = new DriveInfo(Directory.GetDirectoryRoot(value)).DriveType;
            }
            // Only removable drives show the transfer panel; fixed, network and unknown drives
            // hide it.
            TransferPanelVisibility = driveType == DriveType.Removable ? Visibility.Visible : Visibility.Hidden;
            CheckboxColumnWidth = driveType == DriveType.Removable ? ExpandedCheckboxColumnWidth : 0;
            if (driveType == DriveType.Removable)
            {
                // Only removable-drive paths are broadcast, so listeners hear nothing when the
                // user browses fixed or network locations.
                IServiceHelper.Send(FolderPathChangedMessage.Create(value));
            }
        }
    }

    public string DestinationFolderPath
    {
        get => destinationFolderPathBackingField;
        set {
            // The code below runs even when SetProperty reports no change, so setting the same
            // value again repeats the session-number scan.
            SetProperty(ref destinationFolderPathBackingField, value);
            // When the day folder does not exist yet, SessionFolderName keeps its current value
            // and is not reset to Session_01.
            if(!System.IO.Path.Exists(Path.Combine(value, todaysFolderNameBackingField)))
                return;
            UpdatesSessionFolderName();
        } 
    }

    public void UpdatesSessionFolderName()
    {
        // Group 1 captures the digit run after "Session_", so "Session_07" yields 7.
        var regex = new Regex(@"Session_([0-9]+)");
        if (!Regex.IsMatch(SessionFolderName, ""))
            return;

        //Todays session folder name name when creating it is latest session number, incremented by one.
        var fullFolderName = Path.Combine(destinationFolderPathBackingField, todaysFolderNameBackingField);
        // A missing day folder, including when the destination path is still empty and the
        // combined path is just the day-folder name resolved against the current directory, starts
        // numbering at Session_01.
        if (!Directory.Exists(fullFolderName))
        {
            SessionFolderName = "Session_01";
            return;
        }
        // The "Session_*" pattern also returns names such as "Session_A". The regex filter below
        // drops those, because they have no digit group.
        var existingFolders = Directory.GetDirectories(fullFolderName, "Session_*");
        var maxNumber = 0;
        // The regex runs on the full directory path and uses its first match. With no usable
        // folders, maxNumber stays 0 and the result is Session_01.
        foreach (var m in existingFolders.Select(folderPath => regex.Match(folderPath)).Where(m => m.Success && m.Groups.Count >= 2))
        {
            var number = int.Parse(m.Groups[1].Value);
            maxNumber = Math.Max(maxNumber, number);
        }
        // The "00" format pads to at least two digits. Folders Session_01 and Session_03 give
        // Session_04, Session_7 gives Session_08, and Session_99 gives Session_100.
        SessionFolderName = $"Session_{(maxNumber + 1):00}";
    }


    public string TodaysFolderName
    {
        get => todaysFolderNameBackingField;
        set
        {
            // The session number is recalculated on every set, even an unchanged one, using
            // whatever destination path is current at that moment.
            SetProperty(ref todaysFolderNameBackingField, value);
            UpdatesSessionFolderName();
        }
    }

    public string CircuitName
    {
        get => circuitNameBackingField;
        set => SetProperty(ref circuitNameBackingField, value);
    }

    public string SessionFolderName
    {
        get => sessionFolderNameBackingField;
        set => SetProperty(ref sessionFolderNameBackingField, value);
    }

    public double FontSize { get; set; }
    public double FontSizeLarge { get; set; }
    public int VboFileCount
    {
        get=> vboFileCountBackingField;
        set
        {
            SetProperty(ref vboFileCountBackingField, value);
        }
    }

    public int DbnFileCount
    {
        get => dbnFileCountBackingField;
        set
        {
            SetProperty(ref dbnFileCountBackingField, value);
        }
    }

    public int AviFileCount
    {
        get => aviFileCountBackingField;
        set
        {
            SetProperty(ref aviFileCountBackingField, value);
        }
    }

    public int Mp4FileCount
    {
        get => mp4FileCountBackingField;
        set
        {
            SetProperty(ref mp4FileCountBackingField, value);
        }
    }

    public long TotalFileSize
    {
        get => totalFileSizeBackingField;
        set
        {
            SetProperty(ref totalFileSizeBackingField, value);
        }
    }

    /// <summary>
    /// Replacing the list raises a change notification; adding to or removing from the existing
    /// List does not.
    /// </summary>
    public List<IEnumerable<string>> FileGroupData
    {
        get => fileGroupDataBackingField;
        set => SetProperty(ref fileGroupDataBackingField, value);
    }

    public double ProgressMaximum
    {
        get => progressMaximumBackingField;
        set => SetProperty(ref progressMaximumBackingField, value);
    }

    public double ProgressValue
    {
        get => progressValueBackingField;
        set => SetProperty(ref progressValueBackingField, value);
    }

    public string ProgressText
    {
        get => progressTextBackingField;
        set => SetProperty(ref progressTextBackingField, value);
    }

    public string ProgressFilename
    {
        get => progressFilenameBackingField;
        set => SetProperty(ref progressFilenameBackingField, value);
    }

    /// <summary>
    /// Callers that lock on this object must read the same instance; setting a new one notifies
    /// bindings but does not release locks taken on the old one.
    /// </summary>
    public object AccessLock
    {
        get => accessLockBackingField;
        set => SetProperty(ref accessLockBackingField, value);
    }

    public bool FileGroupDataCollected
    {
        get => fileGroupDataCollectedBackingField;
        set => SetProperty(ref fileGroupDataCollectedBackingField, value);
    }

    public bool IsDialogDisplayed
    {
        get => isDialogDisplayedBackingField;
        set => SetProperty(ref isDialogDisplayedBackingField, value);
    }

    public string FullDestinationFolderPath
    {
        get => fullDestinationFolderPathBackingField;
        set => SetProperty(ref fullDestinationFolderPathBackingField, value);
    }

    public bool IsTransferring
    {
        get => isTransferringBackingField;
        // CanTransfer has no backing field, so its change is raised here explicitly after every
        // set, even when the value is unchanged.
        set { SetProperty(ref isTransferringBackingField, value); OnPropertyChanged(nameof(CanTransfer)); }
    }

    private bool isResolvingCircuitNameBackingField;

    // While the circuit name for the session folder is still being looked up, the transfer waits.
    public bool IsResolvingCircuitName
    {
        get => isResolvingCircuitNameBackingField;
        set
        {
            // Unlike IsTransferring, CanTransfer is announced only when the flag actually changes.
            if (SetProperty(ref isResolvingCircuitNameBackingField, value))
            {
                OnPropertyChanged(nameof(CanTransfer));
            }
        }
    }

    /// <summary>
    /// True only when no circuit-name lookup is pending and no transfer is running. For example,
    /// resolving=false and transferring=true gives false.
    /// </summary>
    public bool CanTransfer => !IsResolvingCircuitName && !IsTransferring;

    public FileCopy FileCopyInstance
    {
        get => fileCopyInstanceBackingField;
        set => SetProperty(ref fileCopyInstanceBackingField, value);
    }

    public bool RemoveSourceFilesAfterTransfer
    {
        get => removeSourceFilesAfterTransferBackingField;
        set => SetProperty(ref removeSourceFilesAfterTransferBackingField, value);
    }

    public bool TransferWasCancelled
    {
        get => transferWasCancelledBackingField;
        set => SetProperty(ref transferWasCancelledBackingField, value);
    }

    /// <summary>
    /// Failures added to this List in place raise no notification; only assigning a new list does.
    /// </summary>
    public List<string> FileTransferFailures
    {
        get => fileTransferFailuresBackingField;
        set => SetProperty(ref fileTransferFailuresBackingField, value);
    }

    public Visibility RenameVisibility
    {
        get => renameVisibility;
        set => SetProperty(ref renameVisibility, value);
    }

    /// <summary>
    /// The ObservableCollection raises its own item-change events, so adding items in place updates
    /// the view, unlike the List properties here.
    /// </summary>
    public ObservableCollection<FileOpenAndTransferFileViewModel> FileItems
    {
        get => fileItems;
        set => SetProperty(ref fileItems, value);
    }

    public Visibility TransferPanelVisibility
    {
        get => transferPanelVisibility;
        set => SetProperty(ref transferPanelVisibility, value);
    }

    public ShellObjectViewModel SelectedObject
    {
        get => selectedObject;
        set => SetProperty(ref selectedObject, value);
    }

    /// <summary>
    /// As with the other List properties, only replacing the whole list notifies bindings.
    /// </summary>
    public List<ShellObjectViewModel> SelectedObjects
    {
        get => selectedObjects;
        set => SetProperty(ref selectedObjects, value);
    }

    public int CheckboxColumnWidth
    {
        get => checkboxColumnWidth;
        set => SetProperty(ref checkboxColumnWidth, value);
    }

    public string SelectedItemsDisplayText
    {
        get => selectedItemsDisplayText;
        set => SetProperty(ref selectedItemsDisplayText, value);
    }

    public SessionInformationViewModel InformationViewModel
    {
        get => sessionInformationViewModel;
        set => SetProperty(ref sessionInformationViewModel, value);
    }
}
