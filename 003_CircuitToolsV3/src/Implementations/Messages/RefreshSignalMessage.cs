/*
 * Carries no data; receivers react to the message type alone, and only Create builds it.
 */
namespace CircuitToolsV3.Implementations.Messages;

public class RefreshSignalMessage
{
    private RefreshSignalMessage() { }

    public static RefreshSignalMessage Create()
    {
        return new();
    }
}
