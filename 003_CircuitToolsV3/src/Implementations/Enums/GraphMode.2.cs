/*
 * Graph modes by distance, position or time, each with a localised description.
 */
using CircuitToolsV3.Implementations.Classes;
using Melmevo.Core;

namespace CircuitToolsV3.Implementations.Enums;

public enum GraphMode
{
    [LocalizableDescription("GraphMode_Distance", typeof(Properties.Resources))]
    Distance,
    /// <summary>
    /// Position is the one member marked with the Default attribute.
    /// </summary>
    [LocalizableDescription("GraphMode_Position", typeof(Properties.Resources))]
    [Default]
    Position,
    [LocalizableDescription("GraphMode_Time", typeof(Properties.Resources))]
    Time
}
