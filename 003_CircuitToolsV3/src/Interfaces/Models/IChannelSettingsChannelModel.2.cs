/*
 * Settings entry for one channel: its name, group and graph index.
 */
using CircuitToolsV3.Implementations.Enums;

namespace CircuitToolsV3.Interfaces.Models;

public interface IChannelSettingsChannelModel
{
    string ChannelName { get; set; }
    string GroupName { get; set; }
    int GraphIndex { get; set; }
}
