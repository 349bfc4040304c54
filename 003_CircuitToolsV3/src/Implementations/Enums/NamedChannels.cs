/*
 * Lists the recorded input channels that maths channels can require, each with a resource key for
 * its localised name. Undefined is value 0 and so the default.
 */
#region Using Directives

using CircuitToolsV3.Properties;
using Melmevo.Core;

#endregion

namespace CircuitToolsV3.Implementations.Enums
{
	public enum NamedChannels
	{
		[LocalizableDescription(nameof(Resources.NamedChannels_Undefined), typeof(Resources))]
		Undefined,
		[LocalizableDescription(nameof(Resources.NamedChannels_BrakePressure), typeof(Resources))]
		BrakePressure,
		[LocalizableDescription(nameof(Resources.NamedChannels_ThrottlePosition), typeof(Resources))]
		ThrottlePosition,
		[LocalizableDescription(nameof(Resources.NamedChannels_SteeringAngle), typeof(Resources))]
		SteeringAngle,
		[LocalizableDescription(nameof(Resources.NamedChannels_Rpm), typeof(Resources))]
		Rpm,
	}
}
