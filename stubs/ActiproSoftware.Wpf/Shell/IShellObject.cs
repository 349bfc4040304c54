// Plain stand-in written for this project: an item of the shell (file, folder, drive or special folder).
using System.Windows.Media;

namespace ActiproSoftware.Shell;

public interface IShellObject
{
    string Name { get; }

    ShellObjectKind Kind { get; }

    /// <summary>Null for virtual folders such as This PC.</summary>
    string FileSystemPath { get; }

    bool IsFolder { get; }

    SpecialFolderKind SpecialFolderKind { get; }

    bool CanCreateChildFolder { get; }

    ImageSource SmallIcon { get; }

    IShellObject CreateChildFolder(string name);
}

/// <summary>The declaration order is the order in which mixed kinds sort.</summary>
public enum ShellObjectKind
{
    Drive,
    RemovableDrive,
    Network,
    Folder,
    File,
    Other,
}

public enum SpecialFolderKind
{
    None,
    Desktop,
    ThisPC,
    Computer,
    Network,
}

public enum ShellPropertyRequestKind
{
    Columns,
    Details,
}
