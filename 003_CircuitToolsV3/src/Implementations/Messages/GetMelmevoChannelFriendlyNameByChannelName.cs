/*
 * Written for this project: sent by ChannelMappingModel when its mapping changes, asking for the
 * friendly name of the named channel; a reply clears the model's dirty flag.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class GetMelmevoChannelFriendlyNameByChannelName : RequestMessage<string>
{
    private GetMelmevoChannelFriendlyNameByChannelName(string channelName)
    {
        ChannelName = channelName;
    }

    public string ChannelName { get; }

    public static GetMelmevoChannelFriendlyNameByChannelName Request(string channelName)
    {
        return new(channelName);
    }
}
