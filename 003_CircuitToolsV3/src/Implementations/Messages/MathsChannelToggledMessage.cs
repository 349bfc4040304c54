/*
 * Written for this project: sent by MathsChannelService when a maths channel is shown on or hidden
 * from the graph channel list; it carries that channel.
 */
using CircuitToolsV3.Implementations.Classes;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class MathsChannelToggledMessage : ValueChangedMessage<ChannelWrapper>
{
    private MathsChannelToggledMessage(ChannelWrapper channelWrapper) : base(channelWrapper)
    {
    }

    public static MathsChannelToggledMessage GenerateMessage(ChannelWrapper channelWrapper)
    {
        return new(channelWrapper);
    }
}
