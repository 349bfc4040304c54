// Plain stand-in written for this project: a shell object backed by the file system (System.IO).
using System.IO;
using System.Windows.Media;

namespace ActiproSoftware.Shell;

public class FileSystemShellObject : IShellObject
{
    public FileSystemShellObject(string name, ShellObjectKind kind, string fileSystemPath, SpecialFolderKind specialFolderKind = SpecialFolderKind.None)
    {
        Name = name;
        Kind = kind;
        FileSystemPath = fileSystemPath;
        SpecialFolderKind = specialFolderKind;
    }

    public string Name { get; }

    public ShellObjectKind Kind { get; }

    public string FileSystemPath { get; }

    public bool IsFolder => Kind != ShellObjectKind.File && Kind != ShellObjectKind.Other;

    public SpecialFolderKind SpecialFolderKind { get; }

    /// <summary>Only folders that exist on disk can take a new child folder.</summary>
    public bool CanCreateChildFolder => IsFolder && FileSystemPath != null && Directory.Exists(FileSystemPath);

    /// <summary>No icons are drawn by the stand-in.</summary>
    public ImageSource SmallIcon => null;

    public IShellObject CreateChildFolder(string name)
    {
        if (!CanCreateChildFolder)
            throw new InvalidOperationException($"A folder cannot be created in '{Name}'.");

        var info = Directory.CreateDirectory(Path.Combine(FileSystemPath, name));
        return new FileSystemShellObject(info.Name, ShellObjectKind.Folder, info.FullName);
    }

    public override string ToString() => Name;
}
