/*
 * Maps NamedChannels keys to optional channels. SetChannel adds or replaces an entry. GetChannel
 * returns null both for a missing key and for a key stored with null.
 */
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Interfaces.Models;
using Melmevo.DataSource;

namespace CircuitToolsV3.Implementations.Models;

public class NamedChannelsModel : INamedChannelsModel
{
	public Dictionary<NamedChannels, MelmevoChannel?> NamedChannels { get; set; } = [];

	public void SetChannel(NamedChannels key, MelmevoChannel? value) => NamedChannels[key] = value;

	public MelmevoChannel? GetChannel(NamedChannels key) => NamedChannels.TryGetValue(key, out var value) ? value : null;
}
