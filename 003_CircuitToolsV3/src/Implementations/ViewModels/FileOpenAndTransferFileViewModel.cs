/*
 * Represents one row in the file open and transfer list: a file or folder, with its icon, date,
 * lap count, best lap, circuit and session length, and a check state that starts as true. The main
 * constructor works out the drive type from the path and shows the checkbox only for files on
 * removable drives. The shorter constructors fill in empty defaults. The setters for lap count,
 * best lap and session length also raise change notices for the string properties worked out from
 * them, so bound text stays current.
 */
using System.Windows.Media;

using CommunityToolkit.Mvvm.ComponentModel;

using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using CircuitToolsV3.Interfaces.Classes;

namespace CircuitToolsV3.Implementations.ViewModels;

/// <summary>
/// The primary constructor parameter only seeds the sessionLength field; every other constructor
/// chains to it.
/// </summary>
public class FileOpenAndTransferFileViewModel(TimeSpan sessionLength) : ObservableObject
{
    private bool isVisible, checkboxVisible;
    public bool IsChecked { get => isChecked; set => SetProperty(ref isChecked, value); }

    private bool isChecked = true;
    private string fullPath = string.Empty;
    private bool isFolder;
    private ImageSource? icon;
    private TimeSpan bestLap, sessionLength = sessionLength;
    private int lapCount;
    private string circuitName = "";

    public string DisplayName { get; set; } = string.Empty;

    public FileOpenAndTransferFileViewModel(string displayName, string fullPath, DateTime dateModified, bool isFolder,
        bool isVisible, bool isChecked, int lapCount, TimeSpan bestLap, string circuitName, ImageSource? icon,
        TimeSpan sessionLength)
        : this(sessionLength)
    {
        DisplayName = displayName;
        FullPath = fullPath;
        DateModified = dateModified;
        IsFolder = isFolder;
        IsVisible = isVisible;
        IsChecked = isChecked;
        LapCount = lapCount;
        BestLap = bestLap;
        CircuitName = circuitName;
        Icon = icon;
        this.sessionLength = sessionLength;

        var deviceType = DriveType.Unknown;
        // A path starting with two backslashes, such as \\server\share\a.vbo, is taken as a
        // network location without asking the system.
        if (Regex.IsMatch(fullPath, @"^\\\\.+"))
        {
            deviceType = DriveType.Network;
        }
        else
        {
            // GetDirectoryRoot turns E:\DATA\a.vbo into E:\, and DriveInfo then reports that
            // drive's type.
            var driveInfo = new DriveInfo(Directory.GetDirectoryRoot(fullPath));
            deviceType = driveInfo.DriveType;
        }

        // Folders never get a checkbox, even when they are on a removable drive.
        CheckboxVisible = deviceType == DriveType.Removable && !IsFolder;
    }

    /// <summary>
    /// Sets IsVisible to false, the lap count to 0, best lap and session length to zero, and the
    /// circuit name to empty, so the dashed placeholder strings are shown.
    /// </summary>
    public FileOpenAndTransferFileViewModel(string displayName, string fullPath, DateTime dateModified, bool isFolder,
        bool isChecked, ImageSource? icon)
        : this(displayName, fullPath, dateModified, isFolder, false, isChecked, 0, TimeSpan.Zero, string.Empty, icon, TimeSpan.Zero)
    {
    }

    /// <summary>
    /// With no date given, DateModified is DateTime.UnixEpoch.
    /// </summary>
    public FileOpenAndTransferFileViewModel(string displayName, string fullPath, bool isFolder, bool isChecked,
        ImageSource? icon)
        : this(displayName, fullPath, DateTime.UnixEpoch, isFolder, isChecked, icon)
    {
    }

    public bool IsVisible { get => isVisible; set => SetProperty(ref isVisible, value); }

    public string FullPath { get => fullPath; set => SetProperty(ref fullPath, value); }

    /// <summary>
    /// This setter raises no change notice, although LapCountString and DateModifiedString depend
    /// on IsFolder.
    /// </summary>
    public bool IsFolder { get => isFolder; set => isFolder = value; }

    public ImageSource? Icon { get => icon; set => SetProperty(ref icon, value); }

    public DateTime DateModified { get; set; }

    public int LapCount
    {
        get => lapCount;
        set
        {
            // The dependent string is announced only when the value actually changed, because
            // SetProperty returns false for an equal value.
            if (SetProperty(ref lapCount, value))
            {
                OnPropertyChanged(nameof(LapCountString));
            }
        }
    }

    public TimeSpan BestLap
    {
        get => bestLap;
        set
        {
            if (SetProperty(ref bestLap, value))
            {
                OnPropertyChanged(nameof(BestLapString));
            }
        }
    }

    public string CircuitName { get => circuitName; set => SetProperty(ref circuitName, value); }

    public TimeSpan SessionLength 
    { 
        get => sessionLength;
        set
        {
            if (SetProperty(ref sessionLength, value))
            {
                OnPropertyChanged(nameof(SessionLengthString));
            }
        }
    }

    public string SessionLengthString
    {
        get
        {
            if (SessionLength == TimeSpan.Zero)
            {
                return "--:--:--";
            }

            // The hh specifier gives only the hours part, 0 to 23, and drops whole days: 1 h 5 min
            // 30.25 s shows as 01:05:30.250.
            return SessionLength.ToString(@"hh\:mm\:ss\.fff");
        }
    }

    public string LapCountString => IsFolder ? "" : LapCount.ToString();

    public string BestLapString
    {
        get
        {
            if (BestLap == TimeSpan.Zero)
            {
                return "--:--:--";
            }

            // The mm specifier drops hours, so 1 min 32.4 s shows as 01:32.400; zero shows the
            // same dashes as the session length.
            return BestLap.ToString(@"mm\:ss\.fff");
        }
    }

    /// <summary>
    /// Here HH is the 24-hour clock, so no AM/PM marker is needed. The '/' and ':' are replaced by
    /// the current culture's date and time separators.
    /// </summary>
    public string DateModifiedString => IsFolder ? "" : DateModified.ToString("dd/MM/yy HH:mm");

    public bool CheckboxVisible { get => checkboxVisible; set => SetProperty(ref checkboxVisible, value); }
}
