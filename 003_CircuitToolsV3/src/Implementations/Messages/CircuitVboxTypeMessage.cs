/*
 * Carries a circuit name and a vbox type together as one tuple Value, which Create builds in that
 * order.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class CircuitVboxTypeMessage : ValueChangedMessage<(string circuitName, string vboxType)>
{
    private CircuitVboxTypeMessage((string circuitName, string vboxType) value) : base(value)
    {
    }

    public static CircuitVboxTypeMessage Create(string circuitName, string vboxType)
    {
        return new((circuitName, vboxType));
    }
}
