using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Implementations.Services;
using CircuitToolsV3.Interfaces.Models;
using Melmevo.DataSource;

namespace CircuitToolsV3.Implementations.Classes;

/// <summary>
/// Methods that create custom maths channels.
/// </summary>
public class MathsChannelLibrary(ILibraryMathsChannelParameters iLibraryMathsChannelParameters)
{
    /// <summary>
    /// A reference to the configuration parameters that override user set maths channel values.
    /// </summary>
    private ILibraryMathsChannelParameters mathsChannelParameters = iLibraryMathsChannelParameters;

    /// <summary>
    /// Calculates a <see cref="bool"/> value indicating whether the driver is coasting.
    /// </summary>
    /// <param name="iLapModel">The current working <see cref="ILapModel"/>.</param>
    [ChannelKeys(@"CoastingChannel")]
    public void Coasting(ref ILapModel iLapModel)
    {
        var brakePressureTarget = mathsChannelParameters.GetParameter(MathsChannelParameters.CoastingBrakePressureTarget);
        var throttlePositionTarget = mathsChannelParameters.GetParameter(MathsChannelParameters.CoastingThrottlePositionTarget);

        foreach (var item in iLapModel.AlignmentSampleModels)
        {
            var brakeCondition = item.GetChannelValue(NamedChannels.BrakePressure) < brakePressureTarget;
            var throttleCondition = item.GetChannelValue(NamedChannels.ThrottlePosition) < throttlePositionTarget;
            var coastingCondition = brakeCondition && throttleCondition;
            item.SetMathsChannel(iLapModel.Session, @"CoastingChannel", coastingCondition ? 1 : 0);
        }
    }

    /// <summary>
    /// Calculates the rate of change for pedals and steering.
    /// </summary>
    /// <param name="iLapModel">The current working <see cref="ILapModel"/>.</param>
    [ChannelKeys(@"SteeringVelocityChannel", @"BrakeVelocityChannel", @"ThrottleVelocityChannel")]
    public void Velocities(ref ILapModel iLapModel)
    {
        ISampleModel? lastSampleModel = null;
        foreach (var item in iLapModel.AlignmentSampleModels)
        {
            double steeringDelta, brakeDelta, throttleDelta;
            if (lastSampleModel == null)
            {
                steeringDelta = 0.0;
                brakeDelta = 0.0;
                throttleDelta = 0.0;
            }
            else
            {
                steeringDelta = item.GetChannelValue(NamedChannels.SteeringAngle) - lastSampleModel.GetChannelValue(NamedChannels.SteeringAngle);
                brakeDelta = item.GetChannelValue(NamedChannels.BrakePressure) - lastSampleModel.GetChannelValue(NamedChannels.BrakePressure);
                throttleDelta = item.GetChannelValue(NamedChannels.ThrottlePosition) - lastSampleModel.GetChannelValue(NamedChannels.ThrottlePosition);
            }

            item.SetMathsChannel(iLapModel.Session, @"SteeringVelocityChannel", steeringDelta);
            item.SetMathsChannel(iLapModel.Session, @"BrakeVelocityChannel", brakeDelta);
            item.SetMathsChannel(iLapModel.Session, @"ThrottleVelocityChannel", throttleDelta);

            lastSampleModel = item;
        }
    }

    /// <summary>
    /// Flags the samples where the rpm is below its target while the throttle is above its target.
    /// </summary>
    /// <param name="iLapModel">The current working <see cref="ILapModel"/>.</param>
    [ChannelKeys(@"BoggingChannel")]
    public void Bogging(ref ILapModel iLapModel)
    {
        var rpmTarget = mathsChannelParameters.GetParameter(MathsChannelParameters.BoggingRpmTarget);
        var throttlePositionTarget = mathsChannelParameters.GetParameter(MathsChannelParameters.BoggingThrottlePositionTarget);
        foreach (var item in iLapModel.AlignmentSampleModels)
        {
            var rpm = item.GetChannelValue(NamedChannels.Rpm);
            var throttle = item.GetChannelValue(NamedChannels.ThrottlePosition);
            var rpmCondition = rpm < rpmTarget;
            var throttleCondition = throttle > throttlePositionTarget;
            var boggingValue = rpmCondition && throttleCondition ? 1.0 : 0.0;

            item.SetMathsChannel(iLapModel.Session, @"BoggingChannel", boggingValue);
        }
    }

    /// <summary>
    /// Calculates the cumulative lateral G regardless of thresholds.
    /// </summary>
    /// <param name="iLapModel">The current working <see cref="ILapModel"/>.</param>
    [ChannelKeys(@"CumulativeLateralAccelerationChannel")]
    public void CumulativeLateralAcceleration(ref ILapModel iLapModel)
    {
        var lateralAccelerationChannelName = LocalizationService.Instance[@"ChannelName_LateralAcceleration"] ?? string.Empty;

        var cumulativeLateralG = 0.0;
        foreach (var item in iLapModel.AlignmentSampleModels)
        {
            cumulativeLateralG += Math.Abs(item.GetChannelValue(lateralAccelerationChannelName));
            item.SetMathsChannel(iLapModel.Session, @"CumulativeLateralAccelerationChannel", cumulativeLateralG);
        }
    }

    /// <summary>
    /// Calculates the understeer or Oversteer.
    /// </summary>
    /// <param name="iLapModel">The current working <see cref="ILapModel"/>.</param>
    public void Steering(ref ILapModel iLapModel)
    {
        var sideslipAccelerationChannelName = LocalizationService.Instance[@"ChannelName_LateralAcceleration"] ?? string.Empty;
        var atanWheelbase = Math.Round(Math.Atan(mathsChannelParameters.GetParameter(MathsChannelParameters.CalculatedSteeringWheelbase)) * 180 / Math.PI, 3);
        var steeringAngleDivisor = mathsChannelParameters.GetParameter(MathsChannelParameters.SteeringSteeringRatio);
        var steeringAngleOffset = mathsChannelParameters.GetParameter(MathsChannelParameters.SteeringAngleOffset);

        foreach (var item in iLapModel.AlignmentSampleModels)
        {
            var rightHand = item.GetChannelValue(VBoxChannel.Speed);
            var leftHand1 = item.GetChannelValue(sideslipAccelerationChannelName);
            Math.Sign(leftHand1);
            var leftHand = Math.Abs(leftHand1);
            var steering = item.GetChannelValue(NamedChannels.SteeringAngle);

            // (Calulated steering wheelbase ΓÇô Sign(Instantaneous Steering wheelbase(left hand side of equation)) x Vehicle Speed x Instantaneous Steering wheelbase) / Steering Rack Ratio

            // This equation takes Calulated steering wheelbase which is set in Vehicle Setup
            // divides it by speed multiplied by the absolute value of instantaneous steering wheelbase
            // and then divides the product by the steering ratio.
            // See Bug 27361

            var leftHandSide = atanWheelbase / rightHand / leftHand;
            var rightHandSide = (steering + steeringAngleOffset) / steeringAngleDivisor;
            var rightSignFlag = Math.Sign(rightHandSide);
            var resultWithoutSign = Math.Abs(rightHandSide) - leftHandSide;

            if (double.IsInfinity(resultWithoutSign) || double.IsNaN(resultWithoutSign))
            {
                resultWithoutSign = 0.0;
            }
            else
            {
                resultWithoutSign *= rightSignFlag < 0 ? -1 : 1;
            }

            item.SetMathsChannel(iLapModel.Session, @"UndersteerOversteerChannel", resultWithoutSign);
        }
    }
}

/// <summary>
/// The attribute used to decorate maths channels that use channel keys.
/// </summary>
/// <param name="channelKeys">The array of channel keys.</param>
[AttributeUsage(AttributeTargets.Method)]
internal class ChannelKeysAttribute(params string[] channelKeys) : Attribute
{
    /// <summary>
    /// Gets the array of channel keys.
    /// </summary>
    public string[] ChannelKeys { get; set; } = channelKeys;
}
