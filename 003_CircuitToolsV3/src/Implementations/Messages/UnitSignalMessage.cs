/*
 * Carries no data; receivers react to the message type alone, and only Create builds it.
 */
namespace CircuitToolsV3.Implementations.Messages;

public class UnitSignalMessage
{
    private UnitSignalMessage() { }

    public static UnitSignalMessage Create()
    {
        return new();
    }
}
