/*
 * Source channels that maths channels require by role, each with a localised description.
 */
using Melmevo.Core;

namespace CircuitToolsV3.Implementations.Enums;

public enum NamedChannels
{
    [LocalizableDescription("NamedChannels_Undefined", typeof(Properties.Resources))]
    Undefined,
    /// <summary>
    /// Set explicitly to 1 after Undefined's 0, so ThrottlePosition is 2, SteeringAngle 3 and Rpm
    /// 4.
    /// </summary>
    [LocalizableDescription("NamedChannels_BrakePressure", typeof(Properties.Resources))]
    BrakePressure = 1,
    [LocalizableDescription("NamedChannels_ThrottlePosition", typeof(Properties.Resources))]
    ThrottlePosition,
    [LocalizableDescription("NamedChannels_SteeringAngle", typeof(Properties.Resources))]
    SteeringAngle,
    [LocalizableDescription("NamedChannels_Rpm", typeof(Properties.Resources))]
    Rpm
}
