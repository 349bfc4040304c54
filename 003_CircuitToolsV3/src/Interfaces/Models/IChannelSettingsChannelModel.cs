/*
 * Records one selected graph channel: its name, group name and graph index.
 */
namespace CircuitToolsV3.Interfaces.Models;
public interface IChannelSettingsChannelModel
{
    string? ChannelName { get; set; }
    string? GroupName { get; set; }
    int GraphIndex { get; set; }
}
