/*
 * Maps a named channel role to a data source channel and its name, with a dirty flag.
 */
using Melmevo.DataSource;
using CircuitToolsV3.Implementations.Enums;

namespace CircuitToolsV3.Interfaces.Models;

public interface IChannelMappingModel
{
    NamedChannels Key { get; set; }
    string Name { get; set; }
    MelmevoChannel Channel { get; set; }
    bool IsDirty { get; set; }
}
