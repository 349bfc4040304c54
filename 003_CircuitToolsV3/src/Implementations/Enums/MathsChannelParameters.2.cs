/*
 * Kinds of parameter that maths channels take. MathsChannels attaches them to its channel names
 * through attributes, and each member has a localised description.
 */
using Melmevo.Core;

namespace CircuitToolsV3.Implementations.Enums;

public enum MathsChannelParameters
{
    /// <summary>
    /// Undefined is 0, so an unset parameter value reads as Undefined.
    /// </summary>
    [LocalizableDescription("MathsChannelParameters_Undefined", typeof(Properties.Resources))]
    Undefined,
    /// <summary>
    /// The coasting and bogging channels each take a pair of targets from these four.
    /// </summary>
    [LocalizableDescription("MathsChannelParameters_CoastingBrakePressureTarget", typeof(Properties.Resources))]
    CoastingBrakePressureTarget,
    [LocalizableDescription("MathsChannelParameters_CoastingThrottlePositionTarget", typeof(Properties.Resources))]
    CoastingThrottlePositionTarget,
    [LocalizableDescription("MathsChannelParameters_BoggingThrottlePositionTarget", typeof(Properties.Resources))]
    BoggingThrottlePositionTarget,
    [LocalizableDescription("MathsChannelParameters_BoggingRpmTarget", typeof(Properties.Resources))]
    BoggingRpmTarget,
    /// <summary>
    /// These three go together on the understeer/oversteer channel.
    /// </summary>
    [LocalizableDescription("MathsChannelParameters_CalculatedSteeringWheelbase", typeof(Properties.Resources))]
    CalculatedSteeringWheelbase,
    [LocalizableDescription("MathsChannelParameters_SteeringSteeringRatio", typeof(Properties.Resources))]
    SteeringSteeringRatio,
    [LocalizableDescription("MathsChannelParameters_SteeringAngleOffset", typeof(Properties.Resources))]
    SteeringAngleOffset,
    [LocalizableDescription("MathsChannelParameters_OversteerTolerance", typeof(Properties.Resources))]
    OversteerTolerance
}
