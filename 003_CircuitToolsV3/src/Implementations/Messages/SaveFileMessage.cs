/*
 * Carries a file name string as its Value; it is built only through the static Create factory.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class SaveFileMessage : ValueChangedMessage<string> {
    private SaveFileMessage(string filename) : base(filename) {
    }

    public static SaveFileMessage Create(string filename) => new(filename);
}
