/*
 * A payload-less close signal; recipients act on its type alone.
 */
namespace CircuitToolsV3.Implementations.Messages;

public class CloseMessage
{
    private CloseMessage()
    {
    }

    public static CloseMessage Create()
    {
        return new CloseMessage();
    }
}
