/*
 * Carries a single boolean flag as its Value; it is built only through the static Create factory.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class FlagChangedMessage : ValueChangedMessage<bool> {
    private FlagChangedMessage(bool value) : base(value) {
    }

    public static FlagChangedMessage Create(bool value) => new(value);
}
