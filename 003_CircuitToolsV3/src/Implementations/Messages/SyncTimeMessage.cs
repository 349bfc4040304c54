/*
 * Broadcasts a sync time as a long Value; Create passes it through unchanged, so its unit is
 * whatever the sender uses.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class SyncTimeMessage : ValueChangedMessage<long>
{
    #region Public Methods

    private SyncTimeMessage(long synchTime): 
        base(synchTime)
    {}

    public static SyncTimeMessage Create(long synchTime)
    {
        return new SyncTimeMessage(synchTime);
    }
    #endregion
}
