/*
 * Carries no data; receivers react to the message type alone, and only Create builds it.
 */
namespace CircuitToolsV3.Implementations.Messages;

public class ExitSignalMessage
{
    private ExitSignalMessage() { }

    public static ExitSignalMessage Create()
    {
        return new();
    }
}
