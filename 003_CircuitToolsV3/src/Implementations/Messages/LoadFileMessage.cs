/*
 * Carries a file name string as its Value; it is built only through the static Create factory.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class LoadFileMessage : ValueChangedMessage<string> {
    private LoadFileMessage(string filename) : base(filename) {
    }

    public static LoadFileMessage Create(string filename) => new(filename);
}
