/*
 * Describes one channel placed on a chart. Serialisation is opt-in, so only the three marked
 * properties are saved. Equality and hashing use those same three values, so instances with the
 * same channel, group and graph index count as one in sets, dictionaries and list lookups.
 */
using CircuitToolsV3.Interfaces.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;

namespace CircuitToolsV3.Implementations.Models;

[JsonObject(MemberSerialization.OptIn)]
public class ChannelSettingsChannelModel : ObservableObject, IChannelSettingsChannelModel, IEquatable<ChannelSettingsChannelModel>
{
	public override bool Equals(object? obj)
	{
		return ReferenceEquals(this, obj) || Equals(obj as ChannelSettingsChannelModel);
	}

	public bool Equals(ChannelSettingsChannelModel? other)
	{
		if (other is null)
		{
			return false;
		}

		if (ReferenceEquals(this, other))
		{
			return true;
		}

		return ChannelName == other.ChannelName && GroupName == other.GroupName && GraphIndex == other.GraphIndex;
	}

	public override int GetHashCode()
	{
		return HashCode.Combine(ChannelName, GroupName, GraphIndex);
	}

	[JsonProperty]
	public string ChannelName { get; set; } = "MissingChannelName";

	[JsonProperty]
	public string GroupName { get; set; } = "MissingGroupName";

	[JsonProperty]
	public int GraphIndex { get; set; } = -1;
}
