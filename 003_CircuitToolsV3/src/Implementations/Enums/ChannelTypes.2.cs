/*
 * Lists the kinds a channel can be, and each kind is shown through a localised description.
 */
using Melmevo.Core;

namespace CircuitToolsV3.Implementations.Enums;

public enum ChannelTypes
{
    [LocalizableDescription("ChannelTypes_Standard", typeof(Properties.Resources))]
    Standard,
    [LocalizableDescription("ChannelTypes_Calculated", typeof(Properties.Resources))]
    Calculated,
    [LocalizableDescription("ChannelTypes_Can", typeof(Properties.Resources))]
    Can,
    [LocalizableDescription("ChannelTypes_Maths", typeof(Properties.Resources))]
    Maths,

    /// <summary>
    /// Undefined alone has no localised description.
    /// </summary>
    Undefined
}
