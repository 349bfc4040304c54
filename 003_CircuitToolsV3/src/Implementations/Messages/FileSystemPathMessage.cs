/*
 * Carries a file system path string as Value, unchanged and unchecked, and only Create builds it.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class FileSystemPathMessage : ValueChangedMessage<string>
{
    private FileSystemPathMessage(string filesystemPath) : base(filesystemPath)
    {
    }

    public static FileSystemPathMessage Create(string filesystemPath)
    {
        return new(filesystemPath);
    }
}
