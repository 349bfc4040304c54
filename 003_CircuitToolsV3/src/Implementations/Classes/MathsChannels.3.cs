/*
 * Names the derived maths channels as string constants, and each value equals its constant's name.
 * Attributes on a constant list the named source channels it draws on and the parameter kinds it
 * takes. The cumulative lateral acceleration channel carries neither.
 */
using Melmevo.DataSource;
using CircuitToolsV3.Implementations.Enums;

namespace CircuitToolsV3.Implementations.Classes;

public static class MathsChannels
{
    #region Processed maths channel names

    public const string CumulativeLateralAccelerationChannel = "CumulativeLateralAccelerationChannel";

    /// <summary>
    /// Coasting draws on brake pressure and throttle position and takes one target parameter for
    /// each of them.
    /// </summary>
    [MathsChannelRequired(NamedChannels.BrakePressure,
        NamedChannels.ThrottlePosition)]
    [MathsChannelParameter(MathsChannelParameters.CoastingBrakePressureTarget,
        MathsChannelParameters.CoastingThrottlePositionTarget)]
    public const string CoastingChannel = "CoastingChannel";

    [MathsChannelRequired(NamedChannels.SteeringAngle)]
    public const string SteeringVelocityChannel = "SteeringVelocityChannel";

    [MathsChannelRequired(NamedChannels.BrakePressure)]
    public const string BrakeVelocityChannel = "BrakeVelocityChannel";

    [MathsChannelRequired(NamedChannels.ThrottlePosition)]
    public const string ThrottleVelocityChannel = "ThrottleVelocityChannel";

    [MathsChannelRequired(NamedChannels.ThrottlePosition,
        NamedChannels.Rpm)]
    [MathsChannelParameter(MathsChannelParameters.BoggingRpmTarget,
        MathsChannelParameters.BoggingThrottlePositionTarget)]
    public const string BoggingChannel = "BoggingChannel";

    /// <summary>
    /// This is the only channel here with three parameters. All three relate to steering, and it
    /// has a single steering-angle input.
    /// </summary>
    [MathsChannelRequired(NamedChannels.SteeringAngle)]
    [MathsChannelParameter(MathsChannelParameters.CalculatedSteeringWheelbase,
        MathsChannelParameters.SteeringSteeringRatio,
        MathsChannelParameters.SteeringAngleOffset)]
    public const string UndersteerOversteerChannel = "UndersteerOversteerChannel";

    #endregion
}
