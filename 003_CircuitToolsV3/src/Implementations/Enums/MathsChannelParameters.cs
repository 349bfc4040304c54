/*
 * Lists the tunable parameters that maths channels take, each with a resource key for its
 * localised display text. MathsChannels ties each channel to its parameters through these values.
 * The two pedal overlap targets also point, through ParameterUnits, at the named channel they
 * relate to.
 */
#region Using Directives

using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Properties;
using Melmevo.Core;

#endregion

namespace CircuitToolsV3.Implementations.Enums
{
	public enum MathsChannelParameters
	{
		/// <summary>
		/// Undefined is value 0, so default(MathsChannelParameters) and any unset field resolve to
		/// it rather than to a real parameter.
		/// </summary>
		[LocalizableDescription(nameof(Resources.MathsChannelParameters_Undefined), typeof(Resources))]
		Undefined,
		[LocalizableDescription(nameof(Resources.MathsChannelParameters_CoastingBrakePressureTarget), typeof(Resources))]
		CoastingBrakePressureTarget,
		[LocalizableDescription(nameof(Resources.MathsChannelParameters_CoastingThrottlePositionTarget), typeof(Resources))]
		CoastingThrottlePositionTarget,
		[LocalizableDescription(nameof(Resources.MathsChannelParameters_BoggingThrottlePositionTarget), typeof(Resources))]
		BoggingThrottlePositionTarget,
		[LocalizableDescription(nameof(Resources.MathsChannelParameters_BoggingRpmTarget), typeof(Resources))]
		BoggingRpmTarget,
		[LocalizableDescription(nameof(Resources.MathsChannelParameters_CalculatedSteeringWheelbase), typeof(Resources))]
		CalculatedSteeringWheelbase,
		[LocalizableDescription(nameof(Resources.MathsChannelParameters_SteeringSteeringRatio), typeof(Resources))]
		SteeringSteeringRatio,
		[LocalizableDescription(nameof(Resources.MathsChannelParameters_SteeringAngleOffset), typeof(Resources))]
		SteeringAngleOffset,
		/// <summary>
		/// Only these two targets carry ParameterUnits. They refer to BrakePressure and
		/// ThrottlePosition, the same channels the pedal overlap channel requires.
		/// </summary>
		[ParameterUnits(NamedChannels.BrakePressure)]
		[LocalizableDescription(nameof(Resources.MathsChannelParameters_PedalOverlapBrakeTarget), typeof(Resources))]
		PedalOverlapBrakeTarget,
		[ParameterUnits(NamedChannels.ThrottlePosition)]
		[LocalizableDescription(nameof(Resources.MathsChannelParameters_PedalOverlapThrottleTarget), typeof(Resources))]
		PedalOverlapThrottleTarget,
		[LocalizableDescription(nameof(Resources.MathsChannelParameters_OversteerTolerance), typeof(Resources))]
		OversteerTolerance,
	}
}
