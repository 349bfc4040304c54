/*
 * Carries the preserve flag as a bool Value, unchanged; only Create builds instances.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class PreserveStateMessage : ValueChangedMessage<bool>
{
    private PreserveStateMessage(bool preserve) : base(preserve)
    {
    }

    public static PreserveStateMessage Create(bool preserve)
    {
        return new(preserve);
    }
}
