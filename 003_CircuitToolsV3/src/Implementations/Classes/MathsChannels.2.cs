/*
 * Names the derived maths channels as string constants. Through attributes, it records for each
 * channel the named input channels it needs and the parameters it takes. Code that holds a channel
 * name can look up both lists on the matching constant.
 */
#region Using Directives

using CircuitToolsV3.Implementations.Enums;

#endregion

namespace CircuitToolsV3.Implementations.Classes
{
	public static class MathsChannels
	{
		/// <summary>
		/// Carries neither attribute, so it declares no required input channels and no parameters.
		/// </summary>
		public const string CumulativeLateralAccelerationChannel = "CumulativeLateralAccelerationChannel";
		/// <summary>
		/// Coasting and pedal overlap both require brake pressure and throttle position, but each
		/// reads its own pair of target parameters.
		/// </summary>
		[MathsChannelRequired(NamedChannels.BrakePressure, NamedChannels.ThrottlePosition)]
		[MathsChannelParameter(MathsChannelParameters.CoastingBrakePressureTarget, MathsChannelParameters.CoastingThrottlePositionTarget)]
		public const string CoastingChannel = "CoastingChannel";
		[MathsChannelRequired(NamedChannels.SteeringAngle)]
		public const string SteeringVelocityChannel = "SteeringVelocityChannel";
		[MathsChannelRequired(NamedChannels.BrakePressure)]
		public const string BrakeVelocityChannel = "BrakeVelocityChannel";
		[MathsChannelRequired(NamedChannels.ThrottlePosition)]
		public const string ThrottleVelocityChannel = "ThrottleVelocityChannel";
		[MathsChannelRequired(NamedChannels.ThrottlePosition, NamedChannels.Rpm)]
		[MathsChannelParameter(MathsChannelParameters.BoggingRpmTarget, MathsChannelParameters.BoggingThrottlePositionTarget)]
		public const string BoggingChannel = "BoggingChannel";
		[MathsChannelRequired(NamedChannels.BrakePressure, NamedChannels.ThrottlePosition)]
		[MathsChannelParameter(MathsChannelParameters.PedalOverlapBrakeTarget, MathsChannelParameters.PedalOverlapThrottleTarget)]
		public const string PedalOverlapChannel = "PedalOverlapChannel";
		/// <summary>
		/// Requires only SteeringAngle, yet takes three parameters in this order: wheelbase,
		/// steering ratio and angle offset.
		/// </summary>
		[MathsChannelRequired(NamedChannels.SteeringAngle)]
		[MathsChannelParameter(MathsChannelParameters.CalculatedSteeringWheelbase, MathsChannelParameters.SteeringSteeringRatio, MathsChannelParameters.SteeringAngleOffset)]
		public const string UndersteerOversteerChannel = "UndersteerOversteerChannel";
	}
}
