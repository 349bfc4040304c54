/*
 * Maps each NamedChannels key to a channel through a settable dictionary, with SetChannel and
 * GetChannel giving keyed access.
 */
using System.Collections.Generic;
using CircuitToolsV3.Implementations.Enums;
using Melmevo.DataSource;

namespace CircuitToolsV3.Interfaces.Models;

public interface INamedChannelsModel
{
    Dictionary<NamedChannels, MelmevoChannel> NamedChannels { get; set; }

    void SetChannel(NamedChannels key, MelmevoChannel value);
    MelmevoChannel GetChannel(NamedChannels key);
}
