/*
 * Carries a start text and a step count as one tuple Value; nothing here checks the count, so zero
 * or negative counts pass through.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class ProgressStartMessage : ValueChangedMessage<(string message, int numberOfSteps)>
{
    private ProgressStartMessage((string message, int numberOfSteps) initializationData) : base(initializationData)
    {
    }

    public static ProgressStartMessage Create(string message, int numberOfSteps)
    {
        return new((message, numberOfSteps));
    }
}
