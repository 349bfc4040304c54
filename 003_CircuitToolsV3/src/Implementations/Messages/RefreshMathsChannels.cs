/*
 * Written for this project: sent when a channel's check state changes in the library or on the
 * graph menu; MathsChannelService refreshes the channels, and ForceUpdate also replaces the
 * expression builder's channel list.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class RefreshMathsChannels : ValueChangedMessage<bool>
{
    private RefreshMathsChannels(bool isChecked, bool forceUpdate) : base(isChecked)
    {
        ForceUpdate = forceUpdate;
    }

    public bool ForceUpdate { get; }

    public static RefreshMathsChannels Create(bool isChecked, bool forceUpdate = false)
    {
        return new(isChecked, forceUpdate);
    }
}
