/*
 * Carries a single bool state as Value; only Create builds instances.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class StateToggledMessage : ValueChangedMessage<bool>
{
    private StateToggledMessage(bool state) : base(state)
    {
    }

    public static StateToggledMessage Create(bool state)
    {
        return new(state);
    }
}
