/*
 * Wraps a channel for display, exposing the source channel, a maths channel, its type, its label
 * and its check state. Only GraphIndex is settable.
 */
using Melmevo.DataSource;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;

namespace CircuitToolsV3.Interfaces.Classes;

public interface IChannelWrapper
{
    bool IsChecked { get; }
    MelmevoChannel Channel { get; }
    MathsChannel MathsChannel { get; }
    ChannelTypes ChannelType { get; }
    string DisplayName { get; }
    int GraphIndex { get; set; }
}
