/*
 * Maps each NamedChannels key to an optional MelmevoChannel, exposed both as a settable
 * dictionary and through SetChannel and GetChannel.
 */
using CircuitToolsV3.Implementations.Enums;
using Melmevo.DataSource;

namespace CircuitToolsV3.Interfaces.Models;
public interface INamedChannelsModel
{
    Dictionary<NamedChannels, MelmevoChannel?> NamedChannels { get; set; }
    void SetChannel(NamedChannels key, MelmevoChannel? value);
    MelmevoChannel? GetChannel(NamedChannels key);
}
