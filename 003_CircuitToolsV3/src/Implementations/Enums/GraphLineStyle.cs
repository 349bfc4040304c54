/*
 * Chooses whether graph lines are drawn smooth or sharp, with a resource key for each option's
 * localised label.
 */
#region Using Directives

using CircuitToolsV3.Properties;
using Melmevo.Core;

#endregion

namespace CircuitToolsV3.Implementations.Enums
{
	public enum GraphLineStyle
	{
		[LocalizableDescription(nameof(Resources.GraphLineStyle_Smooth), typeof(Resources))]
		Smooth,
		[LocalizableDescription(nameof(Resources.GraphLineStyle_Sharp), typeof(Resources))]
		Sharp,
	}
}
