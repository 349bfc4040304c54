/*
 * Carries a boolean saying whether a change was user initiated; it is built only through the
 * static Create factory.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class UserInitiatedChangeMessage : ValueChangedMessage<bool> {
    private UserInitiatedChangeMessage(bool userInitiated) : base(userInitiated) {
    }

    public static UserInitiatedChangeMessage Create(bool userInitiated) => new(userInitiated);
}
