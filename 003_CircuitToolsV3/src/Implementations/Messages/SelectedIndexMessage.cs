/*
 * Carries an integer index as its Value; it is built only through the static Create factory.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class SelectedIndexMessage : ValueChangedMessage<int> {
    private SelectedIndexMessage(int value) : base(value) {
    }

    public static SelectedIndexMessage Create(int value) => new(value);
}
