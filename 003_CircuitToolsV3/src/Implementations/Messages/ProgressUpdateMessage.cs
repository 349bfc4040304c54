/*
 * Carries a text and a current step number as one tuple Value; nothing here checks the step, and
 * only Create builds instances.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class ProgressUpdateMessage : ValueChangedMessage<(string message, int currentStep)>
{
    private ProgressUpdateMessage((string message, int currentStep) progressData) : base(progressData)
    {
    }

    public static ProgressUpdateMessage Create(string message, int currentStep)
    {
        return new((message, currentStep));
    }
}
