/*
 * Carries a folder path string as Value, unchanged and unchecked, and only Create builds it.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class FolderPathChangedMessage : ValueChangedMessage<string>
{
    private FolderPathChangedMessage(string folderPath) : base(folderPath)
    {
    }

    public static FolderPathChangedMessage Create(string folderPath)
    {
        return new(folderPath);
    }
}
