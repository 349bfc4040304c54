/*
 * Classifies channels as standard, calculated, CAN or maths, with a resource key for each display
 * name.
 */
#region Using Directives

using CircuitToolsV3.Properties;
using Melmevo.Core;

#endregion

namespace CircuitToolsV3.Implementations.Enums
{
	public enum ChannelTypes
	{
		[LocalizableDescription(nameof(Resources.ChannelTypes_Standard), typeof(Resources))]
		Standard,
		[LocalizableDescription(nameof(Resources.ChannelTypes_Calculated), typeof(Resources))]
		Calculated,
		[LocalizableDescription(nameof(Resources.ChannelTypes_Can), typeof(Resources))]
		Can,
		[LocalizableDescription(nameof(Resources.ChannelTypes_Maths), typeof(Resources))]
		Maths,
		/// <summary>
		/// Undefined has value 4 and no description. default(ChannelTypes) is Standard, not
		/// Undefined.
		/// </summary>
		Undefined,
	}
}
