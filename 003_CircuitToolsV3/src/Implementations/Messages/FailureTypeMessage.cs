/*
 * Broadcasts one FailureType value as Value. The private constructor forces use of Create, and
 * recipients tell it apart from other enum-carrying messages by its type.
 */
using CircuitToolsV3.Implementations.Enums;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class FailureTypeMessage : ValueChangedMessage<FailureType>
{
    #region Private Methods

    private FailureTypeMessage(FailureType failureType) 
       : base(failureType)
    {
    }

    public static FailureTypeMessage Create(FailureType failureType)
    {
        return new FailureTypeMessage(failureType);
    }
    #endregion
}
