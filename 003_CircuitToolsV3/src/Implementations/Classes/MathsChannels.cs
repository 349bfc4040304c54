/*
 * Computes built-in derived channels for a lap by walking its alignment samples in order and
 * writing one value per sample through SetMathsChannel under a fixed key. Thresholds come from the
 * parameter source given to the constructor and are read once per call, so a parameter change
 * takes effect on the next run. Most methods carry an attribute listing the keys they write, and
 * two more attribute types can list parameters and required source channels.
 * MathsChannelsProcessingData holds the state one processing chain carries from sample to sample
 * and clears it on Reset.
 */
using System;
using Melmevo.DataSource;
using Melmevo.DataTypes;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using System.Collections.Generic;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Implementations.Services;

namespace CircuitToolsV3.Implementations.Classes;

/// <summary>
/// <para>
/// <b>Maths channel library class</b>
/// </para>
/// <para>
/// Each method processes every sample of a lap and fills the computed maths channel values.
/// </para>
/// </summary>
public class MathsChannelLibrary
{
    private readonly ILibraryMathsChannelParameters _ILibraryMathsChannelParameters;

    public MathsChannelLibrary(ILibraryMathsChannelParameters iLibraryMathsChannelParameters)
    {
        _ILibraryMathsChannelParameters = iLibraryMathsChannelParameters;
    }

    [MathsChannelOutput("CoastingChannel")]
    public void Coasting(ref ILapModel iLapModel)
    {
        var brakePressureTarget = _ILibraryMathsChannelParameters.GetParameter(MathsChannelParameters.CoastingBrakePressureTarget);
        var throttlePositionTarget = _ILibraryMathsChannelParameters.GetParameter(MathsChannelParameters.CoastingThrottlePositionTarget);

        foreach (ISampleModel sampleModel in iLapModel.AlignmentSampleModels)
        {
            // Both comparisons are strict. With a brake target of 5 and a throttle target of 3,
            // brake 2 with throttle 1 gives 1, while a brake value of exactly 5 gives 0.
            var brake = sampleModel.GetChannelValue(NamedChannels.BrakePressure) < brakePressureTarget;
            var throttle = sampleModel.GetChannelValue(NamedChannels.ThrottlePosition) < throttlePositionTarget;

            var isCoasting = brake && throttle;
            sampleModel.SetMathsChannel(iLapModel.Session, "CoastingChannel", isCoasting ? 1 : 0);
        }
    }

    [MathsChannelOutput("SteeringVelocityChannel", "BrakeVelocityChannel", "ThrottleVelocityChannel")]
    public void Velocities(ref ILapModel iLapModel)
    {
        ISampleModel? previousSampleModel = null;

        foreach (ISampleModel sampleModel in iLapModel.AlignmentSampleModels)
        {
            double steeringVelocity, brakeVelocity, throttleVelocity;

            // The first sample has no predecessor, so it stores zero for each velocity.
            if (previousSampleModel == null)
            {
                steeringVelocity = 0;
                brakeVelocity = 0;
                throttleVelocity = 0;
            }
            else
            {
                // Differences are per sample, not per second: steering at 10 and then 14 gives 4
                // whatever the sample interval.
                steeringVelocity = sampleModel.GetChannelValue(NamedChannels.SteeringAngle) - previousSampleModel.GetChannelValue(NamedChannels.SteeringAngle);
                brakeVelocity = sampleModel.GetChannelValue(NamedChannels.BrakePressure) - previousSampleModel.GetChannelValue(NamedChannels.BrakePressure);
                throttleVelocity = sampleModel.GetChannelValue(NamedChannels.ThrottlePosition) - previousSampleModel.GetChannelValue(NamedChannels.ThrottlePosition);
            }

            sampleModel.SetMathsChannel(iLapModel.Session, "SteeringVelocityChannel", steeringVelocity);
            sampleModel.SetMathsChannel(iLapModel.Session, "BrakeVelocityChannel", brakeVelocity);
            sampleModel.SetMathsChannel(iLapModel.Session, "ThrottleVelocityChannel", throttleVelocity);

            previousSampleModel = sampleModel;
        }
    }

    [MathsChannelOutput("BoggingChannel")]
    public void Bogging(ref ILapModel iLapModel)
    {
        var rpmTarget = _ILibraryMathsChannelParameters.GetParameter(MathsChannelParameters.BoggingRpmTarget);
        var throttlePositionTarget = _ILibraryMathsChannelParameters.GetParameter(MathsChannelParameters.BoggingThrottlePositionTarget);

        foreach (ISampleModel sampleModel in iLapModel.AlignmentSampleModels)
        {
            double engineSpeed = sampleModel.GetChannelValue(NamedChannels.Rpm);
            double throttlePosition = sampleModel.GetChannelValue(NamedChannels.ThrottlePosition);

            // Flags samples where the throttle is above its target while rpm stays below its
            // target. For example, with an rpm target of 3000 and a throttle target of 80, 2500
            // rpm at throttle 90 gives 1, but 2500 rpm at throttle 80 gives 0.
            bool rpmCondition = engineSpeed < rpmTarget;
            bool throttleCondition = throttlePosition > throttlePositionTarget;

            double result = (rpmCondition && throttleCondition) ? 1.0 : 0.0;
            sampleModel.SetMathsChannel(iLapModel.Session, "BoggingChannel", result);
        }
    }

    [MathsChannelOutput("PedalOverlapChannel")]
    public void PedalOverlap(ref ILapModel iLapModel)
    {
        var brakePressureTarget = _ILibraryMathsChannelParameters.GetParameter(MathsChannelParameters.PedalOverlapBrakeTarget);
        var throttlePositionTarget = _ILibraryMathsChannelParameters.GetParameter(MathsChannelParameters.PedalOverlapThrottleTarget);

        foreach (ISampleModel sampleModel in iLapModel.AlignmentSampleModels)
        {
            // Both pedals must be strictly above their targets for the sample to get 1.
            var brake = sampleModel.GetChannelValue(NamedChannels.BrakePressure) > brakePressureTarget;
            var throttle = sampleModel.GetChannelValue(NamedChannels.ThrottlePosition) > throttlePositionTarget;
            sampleModel.SetMathsChannel(iLapModel.Session, "PedalOverlapChannel", brake && throttle ? 1 : 0);
        }
    }

    [MathsChannelOutput("CumulativeLateralAccelerationChannel")]
    public void CumulativeLateralAcceleration(ref ILapModel iLapModel)
    {
        // The lateral acceleration channel is looked up by the name the localization service holds
        // under this key, and a missing entry gives an empty name.
        var lateralAccelerationMessage = LocalizationService.Instance["ChannelName_LateralAcceleration"] ?? string.Empty;

        double accumulatedLateralAcceleration = 0;

        foreach (ISampleModel sampleModel in iLapModel.AlignmentSampleModels)
        {
            // Absolute values are summed so that turns in both directions add to the total:
            // samples of 0.5 and -0.3 store 0.5 and then 0.8. The total restarts at zero on each
            // call.
            accumulatedLateralAcceleration += Math.Abs(sampleModel.GetChannelValue(lateralAccelerationMessage));
            sampleModel.SetMathsChannel(iLapModel.Session, "CumulativeLateralAccelerationChannel", accumulatedLateralAcceleration);
        }
    }

    public void Steering(ref ILapModel iLapModel)
    {
        var lateralAccelerationMessage = LocalizationService.Instance["ChannelName_LateralAcceleration"] ?? string.Empty;

        // The parameter goes through atan, is converted to degrees and is rounded to three places;
        // for example, a value of 1 gives 45.
        var centrePointAngle = Math.Round(Math.Atan(_ILibraryMathsChannelParameters.GetParameter(MathsChannelParameters.CalculatedSteeringWheelbase)) * 180 / Math.PI, 3);
        // Despite its variable name, this holds the steering ratio parameter, which divides the
        // offset-corrected steering angle below.
        var steeringWheelbase = _ILibraryMathsChannelParameters.GetParameter(MathsChannelParameters.SteeringSteeringRatio);
        var steeringAngleOffset = _ILibraryMathsChannelParameters.GetParameter(MathsChannelParameters.SteeringAngleOffset);

        foreach (ISampleModel sampleModel in iLapModel.AlignmentSampleModels)
        {
            var speed = sampleModel.GetChannelValue(VBoxChannel.Speed);
            var lateralAcceleration = sampleModel.GetChannelValue(lateralAccelerationMessage);
            var latAccel = Math.Abs(lateralAcceleration);
            var steeringAngle = sampleModel.GetChannelValue(NamedChannels.SteeringAngle);

            // Zero speed or zero lateral acceleration makes st1 infinite or NaN, and the check
            // below turns that case into 0.
            var st1 = centrePointAngle / speed / latAccel;

            var st2 = (steeringAngle + steeringAngleOffset) / steeringWheelbase;

            var st2Sign = Math.Sign(st2);
            // For example, centrePointAngle 45, speed 20 and lateral acceleration 0.5 give st1 =
            // 4.5. Steering 30, offset 0 and ratio 15 give st2 = 2, so the result is 2 - 4.5 =
            // -2.5. With steering -30 the magnitude is the same but the sign is flipped, giving
            // 2.5.
            var understeerOversteer = Math.Abs(st2) - st1;

            if (double.IsInfinity(understeerOversteer) || double.IsNaN(understeerOversteer))
            {
                understeerOversteer = 0;
            }
            else
            {
                // The result takes the sign of the corrected steering input, so the direction of
                // the steering input is kept in the output.
                understeerOversteer *= st2Sign < 0 ? -1 : 1;
            }

            sampleModel.SetMathsChannel(iLapModel.Session, "UndersteerOversteerChannel", understeerOversteer);
        }
    }
}

/// <summary>
/// Lists the channel keys a method writes; they match the keys that method passes to
/// SetMathsChannel.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
internal class MathsChannelOutputAttribute : Attribute
{
    public MathsChannelOutputAttribute(params string[] channelKeys)
    {
        ChannelKeys = channelKeys;
    }

    public string[] ChannelKeys { get; set; }
}

public class MathsChannelParameterAttribute : Attribute
{
    public MathsChannelParameterAttribute(params MathsChannelParameters[] parameters)
    {
        Parameters = parameters;
    }

    public MathsChannelParameters[] Parameters { get; set; }
}

public class MathsChannelRequiredAttribute : Attribute
{
    public MathsChannelRequiredAttribute(params NamedChannels[] requiredSourceChannels)
    {
        RequiredChannels = requiredSourceChannels;
    }

    public NamedChannels[] RequiredChannels { get; }
}

/// <summary>
/// Contains the processing data for each maths channels processing chain
/// </summary>
public class MathsChannelsProcessingData : IMathsChannelsProcessingData
{
    /// <summary>
    /// Each chain starts with sample models obtained from the service helper for the accumulated,
    /// integrated and previous values.
    /// </summary>
    public ISampleModel AccumulationSampleModel { get; set; } = IServiceHelper.GetService<ISampleModel>();
    public ISampleModel IntegrationSampleModel { get; set; } = IServiceHelper.GetService<ISampleModel>();
    public ISampleModel PreviousSampleModel { get; set; } = IServiceHelper.GetService<ISampleModel>();
    public List<MelmevoChannel> ChannelsForProcessing { get; set; } = [];
    public List<string> UsesPreviousSample { get; set; } = [];
    public List<string> UsesAccumulationSample { get; set; } = [];
    public List<string> UsesIntegrationSample { get; set; } = [];
    public Dictionary<string, double> RawValues { get; set; } = [];
    public double Utc { get; set; }
    public bool IsInitialised { get; set; }
    /// <summary>
    /// Replaces the three sample models with new ones from the service helper, empties the channel
    /// lists and raw values, sets Utc to zero and clears IsInitialised.
    /// </summary>
    public void Reset()
    {
        AccumulationSampleModel = IServiceHelper.GetService<ISampleModel>();
        IntegrationSampleModel = IServiceHelper.GetService<ISampleModel>();
        PreviousSampleModel = IServiceHelper.GetService<ISampleModel>();
        ChannelsForProcessing.Clear();
        UsesAccumulationSample.Clear();
        UsesIntegrationSample.Clear();
        UsesPreviousSample.Clear();
        Utc = 0;
        RawValues.Clear();
        IsInitialised = false;
    }
}
