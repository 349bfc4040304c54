/*
 * Describes one channel for graphing: its channel and group names are fixed at creation, while its
 * labels and graph slot can change later.
 */
using System.Diagnostics;

namespace CircuitToolsV3.Implementations.Classes;

[DebuggerDisplay("ChannelName={DefaultName}, GroupName={GroupName}, GraphIndex={GraphIndex}")]
public class ChannelMetadata
{
    private ChannelMetadata(string channelName, string groupName, string initialName, int index)
    {
        ChannelName = channelName;
        GroupName = groupName;
        // Both labels start as initialName, so DefaultName keeps the original label after
        // DisplayName is changed.
        DefaultName = initialName;
        DisplayName = initialName;
        GraphIndex = index;
    }

    public static ChannelMetadata Create(string channelName, string groupName, string initialName, int index) => new(channelName, groupName, initialName, index);
    public string ChannelName { get; init; }
    public string GroupName { get; init; }
    public string DefaultName { get; set; }
    public string DisplayName { get; set; }
    public int GraphIndex { get; set; }
}
