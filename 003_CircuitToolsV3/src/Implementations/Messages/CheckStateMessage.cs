/*
 * Sends a single checked or unchecked state as Value; the private constructor leaves Create as the
 * only factory.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class CheckStateMessage : ValueChangedMessage<bool>
{
    #region Public Methods

    private CheckStateMessage(bool isChecked) 
       : base(isChecked)
    {
    }

    public static CheckStateMessage Create(bool checkState)
    {
        return new CheckStateMessage(checkState);
    }
    #endregion
}
