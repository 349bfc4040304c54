/*
 * Carries a folder path string as its Value; it is built only through the static Create factory.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class FolderPathMessage : ValueChangedMessage<string> {
    private FolderPathMessage(string path) : base(path) {
    }

    public static FolderPathMessage Create(string path) => new(path);
}
