/*
 * Carries no data; receivers react to the message type alone, and only Create builds it.
 */
namespace CircuitToolsV3.Implementations.Messages;

public class TriggerSignalMessage
{
    private TriggerSignalMessage() { }

    public static TriggerSignalMessage Create()
    {
        return new();
    }
}
