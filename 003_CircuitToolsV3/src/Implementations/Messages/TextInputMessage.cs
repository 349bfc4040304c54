/*
 * Carries a text string as its Value; it is built only through the static Create factory method.
 */
using CircuitToolsV3.Interfaces.Classes;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class TextInputMessage : ValueChangedMessage<string> {
    private TextInputMessage(string text) : base(text) {
    }

    public static TextInputMessage Create(string text) => new(text);
}
