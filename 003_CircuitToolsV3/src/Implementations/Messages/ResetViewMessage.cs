/*
 * A payload-less signal to reset the view, built through Create.
 */
namespace CircuitToolsV3.Implementations.Messages;

public class ResetViewMessage
{
    private ResetViewMessage()
    {
    }

    public static ResetViewMessage Create()
    {
        return new ResetViewMessage();
    }
}
