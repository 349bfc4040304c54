/*
 * Carries a checked state as Value, plus a ForceUpdate flag. ForceUpdate is false unless the
 * sender passes true, and both are fixed when Create builds the message.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class CheckStateChangedMessage : ValueChangedMessage<bool>
{
    private CheckStateChangedMessage(bool isChecked, bool forceUpdate = false) : base(isChecked)
    {
        ForceUpdate = forceUpdate;
    }

    public static CheckStateChangedMessage Create(bool checkState, bool forceUpdate = false)
    {
        return new(checkState, forceUpdate);
    }

    public bool ForceUpdate { get; }
}
