// Replacement written for this project: a file's video properties (frame width and height, frame
// rate, duration) in the shape of the Windows shell property system, read with TagLibSharp.
using System.IO;
using Microsoft.WindowsAPICodePack.Shell.PropertySystem;

namespace Microsoft.WindowsAPICodePack.Shell;

public class ShellFile
{
    private ShellFile(ShellProperties properties)
    {
        Properties = properties;
    }

    public ShellProperties Properties { get; }

    /// <summary>Reads the file's media properties; throws when the file is missing or not a media file TagLib knows.</summary>
    public static ShellFile FromFilePath(string path)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException("The file does not exist.", path);

        return new ShellFile(new ShellProperties(VideoPropertyReader.Read(path)));
    }
}
