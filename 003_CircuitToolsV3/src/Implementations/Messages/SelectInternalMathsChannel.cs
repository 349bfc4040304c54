/*
 * Written for this project: sent by MathsChannelsViewModel when an internal maths channel is selected; it carries the channel's key (a field name on MathsChannels) and its text.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class SelectInternalMathsChannel : ValueChangedMessage<KeyValuePair<string, string>>
{
    private SelectInternalMathsChannel(KeyValuePair<string, string> internalMathsChannel) : base(internalMathsChannel)
    {
    }

    public static SelectInternalMathsChannel Create(KeyValuePair<string, string> internalMathsChannel)
    {
        return new(internalMathsChannel);
    }
}
