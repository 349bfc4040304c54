/*
 * Laps or All session modes, each with a localised description; Laps is 0.
 */
using Melmevo.Core;

namespace CircuitToolsV3.Implementations.Enums;

public enum SessionMode
{
    [LocalizableDescription("SessionMode_Laps", typeof(Properties.Resources))]
    Laps,
    [LocalizableDescription("SessionMode_All", typeof(Properties.Resources))]
    All
}
