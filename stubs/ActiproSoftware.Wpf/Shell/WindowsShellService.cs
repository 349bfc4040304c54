// Plain stand-in written for this project: lists drives, folders and files through System.IO and
// offers the base columns (name, date modified, type, size, free space).
using System.IO;

namespace ActiproSoftware.Shell;

public class WindowsShellService
{
    public const string NamePropertyName = "System.ItemNameDisplay";
    public const string DateModifiedPropertyName = "System.DateModified";
    public const string ItemTypePropertyName = "System.ItemType";
    public const string SizePropertyName = "System.Size";
    public const string FreeSpacePropertyName = "System.FreeSpace";

    public virtual IShellObject CreateSpecialFolder(SpecialFolderKind kind)
    {
        switch (kind)
        {
            case SpecialFolderKind.Desktop:
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                return new FileSystemShellObject("Desktop", ShellObjectKind.Folder, desktop, kind);
            case SpecialFolderKind.ThisPC:
            case SpecialFolderKind.Computer:
                return new FileSystemShellObject("This PC", ShellObjectKind.Folder, null, kind);
            case SpecialFolderKind.Network:
                return new FileSystemShellObject("Network", ShellObjectKind.Network, null, kind);
            default:
                return null;
        }
    }

    /// <summary>
    /// Drives for This PC, otherwise the sub-folders and then the files of the folder. A folder
    /// that cannot be read gives an empty list.
    /// </summary>
    public virtual IList<IShellObject> CreateObjectChildren(IShellObject parentShellObject)
    {
        var children = new List<IShellObject>();
        if (parentShellObject == null)
            return children;

        if (parentShellObject.SpecialFolderKind is SpecialFolderKind.ThisPC or SpecialFolderKind.Computer)
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                var kind = drive.DriveType switch
                {
                    DriveType.Removable => ShellObjectKind.RemovableDrive,
                    DriveType.Network => ShellObjectKind.Network,
                    _ => ShellObjectKind.Drive,
                };
                children.Add(new FileSystemShellObject(drive.Name, kind, drive.RootDirectory.FullName));
            }
            return children;
        }

        string path = parentShellObject.FileSystemPath;
        if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
            return children;

        try
        {
            foreach (var directory in new DirectoryInfo(path).EnumerateDirectories())
                children.Add(new FileSystemShellObject(directory.Name, ShellObjectKind.Folder, directory.FullName));
            foreach (var file in new DirectoryInfo(path).EnumerateFiles())
                children.Add(new FileSystemShellObject(file.Name, ShellObjectKind.File, file.FullName));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            children.Clear();
        }

        return children;
    }

    /// <summary>
    /// The base columns: name, date modified, type and size; drives and This PC also get free space.
    /// </summary>
    public virtual ShellPropertyCollection CreateProperties(IList<IShellObject> shellObjects, ShellPropertyRequestKind kind)
    {
        var properties = new ShellPropertyCollection
        {
            new ShellProperty(NamePropertyName, "Name", 250, true),
            new ShellProperty(DateModifiedPropertyName, "Date modified", 140),
            new ShellProperty(ItemTypePropertyName, "Type", 100),
            new ShellProperty(SizePropertyName, "Size", 80, false, System.Windows.HorizontalAlignment.Right),
        };

        if (shellObjects?.FirstOrDefault()?.SpecialFolderKind is SpecialFolderKind.ThisPC or SpecialFolderKind.Computer or SpecialFolderKind.Network)
            properties.Add(new ShellProperty(FreeSpacePropertyName, "Free space", 100, false, System.Windows.HorizontalAlignment.Right));

        return properties;
    }

    public virtual object GetPropertyValue(IShellObject shellObject, IShellProperty shellProperty)
    {
        if (shellObject == null || shellProperty == null)
            return null;

        string path = shellObject.FileSystemPath;
        switch (shellProperty.CanonicalName)
        {
            case NamePropertyName:
                return shellObject.Name;
            case DateModifiedPropertyName:
                return path != null && (File.Exists(path) || Directory.Exists(path)) ? File.GetLastWriteTime(path) : null;
            case ItemTypePropertyName:
                return shellObject.IsFolder ? "File folder" : Path.GetExtension(path)?.TrimStart('.').ToUpperInvariant() + " File";
            case SizePropertyName:
                return !shellObject.IsFolder && path != null && File.Exists(path) ? new FileInfo(path).Length : null;
            case FreeSpacePropertyName:
                return shellObject.Kind is ShellObjectKind.Drive or ShellObjectKind.RemovableDrive && path != null ? new DriveInfo(path).AvailableFreeSpace : null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Folders come before files; otherwise the two property values are compared, and equal or
    /// missing values fall back to the names.
    /// </summary>
    public virtual int CompareObjectsUsingProperty(IShellObject shellObject1, IShellObject shellObject2, IShellProperty shellProperty, Dictionary<IShellObject, object> shellPropertyValueCache)
    {
        if (shellObject1.IsFolder != shellObject2.IsFolder)
            return shellObject1.IsFolder ? -1 : 1;

        object value1 = GetValue(shellObject1, shellProperty, shellPropertyValueCache);
        object value2 = GetValue(shellObject2, shellProperty, shellPropertyValueCache);

        int result = value1 is IComparable comparable1 && value2 != null && value1.GetType() == value2.GetType()
            ? comparable1.CompareTo(value2)
            : 0;

        return result != 0 ? result : string.Compare(shellObject1.Name, shellObject2.Name, StringComparison.OrdinalIgnoreCase);
    }

    private object GetValue(IShellObject shellObject, IShellProperty shellProperty, Dictionary<IShellObject, object> cache)
    {
        if (cache != null && cache.TryGetValue(shellObject, out var value))
            return value;

        value = GetPropertyValue(shellObject, shellProperty);
        if (cache != null)
            cache[shellObject] = value;
        return value;
    }
}
