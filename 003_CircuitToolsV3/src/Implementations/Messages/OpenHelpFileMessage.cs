/*
 * Written for this project: sent by MathsChannelsView when the channel name box loses focus. It carries no value.
 */
namespace CircuitToolsV3.Implementations.Messages;

public class OpenHelpFileMessage
{
    private OpenHelpFileMessage() { }

    public static OpenHelpFileMessage Create()
    {
        return new();
    }
}
