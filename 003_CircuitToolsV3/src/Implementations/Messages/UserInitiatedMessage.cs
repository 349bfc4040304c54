/*
 * An internal boolean message, visible only inside this assembly, whose Value is passed straight
 * from Create to the base.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

internal class UserInitiatedMessage : ValueChangedMessage<bool>
{
    #region Public Methods

    private UserInitiatedMessage(bool userInitiated) 
       : base(userInitiated)
    {
    }

    public static UserInitiatedMessage Create(bool userInitiated)
    {
        return new UserInitiatedMessage(userInitiated);
    }
    #endregion
}
