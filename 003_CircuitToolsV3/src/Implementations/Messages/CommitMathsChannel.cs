/*
 * Written for this project: sent by MathsChannelsView's apply command; MathsChannelService commits the channel being edited. It carries no value.
 */
namespace CircuitToolsV3.Implementations.Messages;

public class CommitMathsChannel
{
    private CommitMathsChannel() { }

    public static CommitMathsChannel Create()
    {
        return new();
    }
}
