/*
 * A payload-less shutdown signal, created only through Create.
 */
namespace CircuitToolsV3.Implementations.Messages;

public class ShutdownMessage
{
    private ShutdownMessage()
    {
    }

    public static ShutdownMessage Create()
    {
        return new ShutdownMessage();
    }
}
