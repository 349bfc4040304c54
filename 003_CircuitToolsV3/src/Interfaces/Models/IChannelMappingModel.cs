/*
 * Binds one NamedChannels key to a display name and an optional MelmevoChannel, with change
 * notification and a caller-set IsDirty flag.
 */
using Melmevo.DataSource;
using System.ComponentModel;

namespace CircuitToolsV3.Interfaces.Models;

public interface IChannelMappingModel : INotifyPropertyChanged
{
    Implementations.Enums.NamedChannels Key { get; set; }
    string Name { get; set; }
    MelmevoChannel? Channel { get; set; }
    bool IsDirty { get; set; }
}
