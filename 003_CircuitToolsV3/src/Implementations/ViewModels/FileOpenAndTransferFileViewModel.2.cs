/*
 * Represents one row in the file open and file transfer dialogs: a file or folder path with its
 * checked state, icon, lap statistics, circuit name and session length, plus display strings
 * derived from them. Most setters go through SetProperty to notify bindings. LapCount, BestLap and
 * SessionLength also announce a change to their derived string. The long constructor inspects the
 * path's drive, so the selection checkbox is shown only for files, not folders, on removable
 * drives.
 */
using CircuitToolsV3.Interfaces.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using Infralution.Localization.Wpf;
using System.IO;
using System.Windows.Media;

namespace CircuitToolsV3.Implementations.ViewModels
{
    /// <summary>
    /// Viewmodel class for items displayed in the FileOpen and TransferFile dialogs
    /// </summary>
    public class FileOpenAndTransferFileViewModel : ObservableObject
    {
        /// <summary>
        /// Rows start checked, and the short constructor leaves this true.
        /// </summary>
        private bool isChecked = true;

        private string fullPath = string.Empty;

        private bool isVisible;

        private bool checkboxVisible;

        private bool isFolder;

        private TimeSpan bestLap;

        private int lapCount;

        private string circuitName = "";

        private ImageSource icon;

        private TimeSpan sessionLength;

        #region Constructors

        /// <summary>
        /// Active constructor
        /// </summary>
        public FileOpenAndTransferFileViewModel(TimeSpan sessionLength)
        {
            // Only the session length is stored here. The path stays empty and CheckboxVisible
            // stays false, because the drive check lives in the long constructor alone.
            this.sessionLength = sessionLength;
        }

        /// <summary>
        /// Design time constructor
        /// </summary>
        public FileOpenAndTransferFileViewModel(string displayName, string fullPath, DateTime dateModified, bool isFolder, bool isVisible, bool isChecked, int lapCount, TimeSpan bestLap, string circuitName, ImageSource icon, TimeSpan sessionLength)
        {
            this.DisplayName = displayName;
            this.FullPath = fullPath;
            this.DateModified = dateModified;
            this.IsFolder = isFolder;
            this.IsVisible = isVisible;
            this.IsChecked = isChecked;
            this.LapCount = lapCount;
            this.BestLap = bestLap;
            this.CircuitName = circuitName;
            this.Icon = icon;
            this.sessionLength = sessionLength;

            DriveType driveType = DriveType.Unknown;

            // The pattern is unanchored. Any two backslashes followed by at least one character,
            // such as \\server\share\a.vbo, count as a network path and skip DriveInfo.
            if (System.Text.RegularExpressions.Regex.IsMatch(fullPath, @"\\\\.+"))
            {
                driveType = DriveType.Network;
            }
            else
            {
                // For E:\laps\a.vbo the root is E:\, and DriveInfo reports that drive's type.
                driveType = new DriveInfo(Directory.GetDirectoryRoot(fullPath))
                    .DriveType;
            }

            // Network paths, fixed drives and folders all leave the checkbox hidden.
            CheckboxVisible = driveType == DriveType.Removable && !this.IsFolder;
        }

        /// <summary>
        /// Constructor used in reference tests
        /// </summary>
        public FileOpenAndTransferFileViewModel(string displayName, string fullPath, DateTime dateModified, bool isFolder, bool isChecked, ImageSource icon) : this(displayName, fullPath, dateModified, isFolder, false, isChecked, 0, TimeSpan.Zero, string.Empty, icon, TimeSpan.Zero)
        {
        }

        /// <summary>
        /// Constructor used in reference tests
        /// </summary>
        public FileOpenAndTransferFileViewModel(string displayName, string fullPath, bool isFolder, bool isChecked, ImageSource icon) : this(displayName, fullPath, DateTime.UnixEpoch, isFolder, isChecked, icon)
        {
        }

        #endregion

        #region Properties

        public string DisplayName { get; set; } = string.Empty;

        public bool IsChecked 
        { 
            get => isChecked; 
            set => base.SetProperty(ref isChecked, value);  
        }
        public bool IsVisible 
        { 
            get => isVisible; 
            set => base.SetProperty(ref isVisible, value);  
        }

        public string FullPath 
        { 
            get => fullPath; 
            set => base.SetProperty(ref fullPath, value); 
        }

        public bool IsFolder
        {
            get => isFolder;
            // Plain assignment, so no PropertyChanged is raised here.
            set => isFolder = value;
        }

        public ImageSource Icon 
        { 
            get => icon; 
            set => base.SetProperty(ref icon, value);  
        }

        /// <summary>
        /// DateModifiedString renders this as dd/MM/yy HH:mm. In that format '/' and ':' are
        /// replaced by the current culture's date and time separators. Folders show an empty
        /// string.
        /// </summary>
        public DateTime DateModified { get; set; }
        public int LapCount
        {
            get => lapCount;
            set
            {
                // SetProperty returns true only on a real change, so LapCountString is announced
                // only then.
                if (base.SetProperty(ref lapCount, value))
                {
                    OnPropertyChanged(nameof(LapCountString));
                }
            }
        }

        /// <summary>
        /// BestLapString shows "--:--:--" for zero and otherwise uses mm:ss.fff, which drops hours.
        /// For example, 1:01:02.5 displays as 01:02.500.
        /// </summary>
        public TimeSpan BestLap
        {
            get => bestLap;
            set
            {
                if (base.SetProperty(ref bestLap, value))
                {
                    OnPropertyChanged(nameof(BestLapString));
                }
            }
        }

        /// <summary>
        /// Gets the circuit name
        /// </summary>
        public string CircuitName { get => circuitName; set => base.SetProperty(ref circuitName, value); }

        /// <summary>
        /// Gets the session length
        /// </summary>
        public TimeSpan SessionLength {
            get => sessionLength;
            set
            {
                if (base.SetProperty(ref sessionLength, value))
                {
                    OnPropertyChanged(nameof(SessionLengthString));
                }
            }
        }

        /// <summary>
        /// Zero shows the placeholder. The hh specifier is the hours component, so days are
        /// dropped: 1:02:03.5 gives "01:02:03.500", while 25 hours gives "01:00:00.000".
        /// </summary>
        public string SessionLengthString => SessionLength == TimeSpan.Zero ? @"--:--:--" : SessionLength.ToString(@"hh\:mm\:ss\.fff");

        /// <summary>
        /// Gets the string representation of the <see cref="LapCount"/> property.
        /// </summary>
        public string LapCountString => IsFolder ? @"" : LapCount.ToString();

        /// <summary>
        /// Gets the string representation of the <see cref="BestLap"/> property.
        /// </summary>
        public string BestLapString => BestLap == TimeSpan.Zero ? @"--:--:--" : BestLap.ToString(@"mm\:ss\.fff");

        /// <summary>
        /// Gets the string representation of the <see cref="DateModified"/> property
        /// </summary>
        public string DateModifiedString => IsFolder ? @"" : DateModified.ToString(@"dd/MM/yy HH:mm");

        /// <summary>
        /// Set only by the long constructor, from the drive check.
        /// </summary>
        public bool CheckboxVisible 
        {
            get => checkboxVisible;
            set => base.SetProperty(ref checkboxVisible, value);
        }

        #endregion
    }
}
