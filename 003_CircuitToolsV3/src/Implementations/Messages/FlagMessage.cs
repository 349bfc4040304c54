/*
 * Sends a plain boolean as Value; unlike NullableFlagMessage, it cannot carry a null state.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class FlagMessage : ValueChangedMessage<bool>
{
    #region Public Methods

    private FlagMessage(bool value) 
       : base(value)
    {
    }

    public static FlagMessage Create(bool value)
    {
        return new FlagMessage(value);
    }
    #endregion
}
