/*
 * Written for this project: sent by MathsChannelsView's add command; MathsChannelService adds a new maths channel. It carries no value.
 */
namespace CircuitToolsV3.Implementations.Messages;

public class AddMathsChannel
{
    private AddMathsChannel() { }

    public static AddMathsChannel Create()
    {
        return new();
    }
}
