/*
 * Carries a single bool state as Value; only Create builds instances.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class StateChangedMessage : ValueChangedMessage<bool>
{
    private StateChangedMessage(bool state) : base(state)
    {
    }

    public static StateChangedMessage Create(bool state)
    {
        return new(state);
    }
}
