/*
 * Carries a text, a current count and a maximum as one tuple Value; nothing ties current to
 * maximum, so 12 of 10 passes through.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class ProgressStatusMessage : ValueChangedMessage<(string text, int current, int maximum)>
{
    private ProgressStatusMessage((string text, int current, int maximum) progress) : base(progress)
    {
    }

    public static ProgressStatusMessage Create(string text, int current, int maximum)
    {
        return new((text, current, maximum));
    }
}
