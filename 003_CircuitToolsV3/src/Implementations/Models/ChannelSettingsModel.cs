/*
 * Holds the persisted chart channel selections. A new instance starts with format version 1 and an
 * empty selection list.
 */
using System.Collections.Generic;
using CircuitToolsV3.Interfaces.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;

namespace CircuitToolsV3.Implementations.Models;

[JsonObject(MemberSerialization.OptIn)]
public class ChannelSettingsModel : ObservableObject, IChannelSettingsModel
{
	[JsonProperty]
	public int SettingsFormatVersion { get; set; } = 1;

	[JsonProperty]
	public List<ChannelSettingsChannelModel> SelectedChannels { get; set; } = [];
}
