/*
 * Carries no data; receivers react to the message type alone, and Create builds it.
 */
namespace CircuitToolsV3.Implementations.Messages;

public class OpenSignalMessage
{
    public static OpenSignalMessage Create()
    {
        return new();
    }
}
