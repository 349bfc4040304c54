/*
 * Carries a FailureType as Value; the private constructor means only Create can build instances.
 */
using CircuitToolsV3.Implementations.Enums;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class FailureTypeChangedMessage : ValueChangedMessage<FailureType>
{
    private FailureTypeChangedMessage(FailureType failureType) : base(failureType)
    {
    }

    public static FailureTypeChangedMessage Create(FailureType failureType)
    {
        return new(failureType);
    }
}
