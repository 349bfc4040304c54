/*
 * Holds a settings format version and the list of selected channel entries.
 */
using CircuitToolsV3.Implementations.Models;

namespace CircuitToolsV3.Interfaces.Models;

public interface IChannelSettingsModel
{
    int SettingsFormatVersion { get; set; }
    List<ChannelSettingsChannelModel> SelectedChannels { get; set; }
}
