/*
 * Written for this project: sent by MathsChannelService when a maths channel's check state on the
 * graph menu is set; it carries the channel.
 */
using CircuitToolsV3.Implementations.Classes;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class MathsChannelToggledMessage : ValueChangedMessage<ChannelWrapper>
{
    private MathsChannelToggledMessage(ChannelWrapper channel) : base(channel)
    {
    }

    public static MathsChannelToggledMessage GenerateMessage(ChannelWrapper channel)
    {
        return new(channel);
    }
}
