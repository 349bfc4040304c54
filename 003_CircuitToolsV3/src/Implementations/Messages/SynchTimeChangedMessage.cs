/*
 * Carries a synch time as a long Value, with no range check; only Create builds instances.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class SynchTimeChangedMessage : ValueChangedMessage<long>
{
    private SynchTimeChangedMessage(long synchTime) : base(synchTime)
    {
    }

    public static SynchTimeChangedMessage Create(long synchTime)
    {
        return new(synchTime);
    }
}
