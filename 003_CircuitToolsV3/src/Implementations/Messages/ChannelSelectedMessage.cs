/*
 * Carries one ChannelWrapper as the Value of a CommunityToolkit ValueChangedMessage; the
 * constructor is private, so every instance comes from Create.
 */
using CircuitToolsV3.Implementations.Classes;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class ChannelSelectedMessage : ValueChangedMessage<ChannelWrapper> {
    private ChannelSelectedMessage(ChannelWrapper value) : base(value) {
    }

    public static ChannelSelectedMessage Create(ChannelWrapper channelWrapper) => new(channelWrapper);
}
