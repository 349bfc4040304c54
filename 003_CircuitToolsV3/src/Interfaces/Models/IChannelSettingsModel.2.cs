/*
 * Channel settings with a format version and the selected channels as concrete models.
 */
using System.Collections.Generic;
using CircuitToolsV3.Implementations.Models;

namespace CircuitToolsV3.Interfaces.Models;

public interface IChannelSettingsModel
{
    int SettingsFormatVersion { get; set; }
    List<ChannelSettingsChannelModel> SelectedChannels { get; set; }
}
