/*
 * Names the main views the user can switch between, plus a Reset entry, each with a localised
 * label key.
 */
#region Using Directives

using CircuitToolsV3.Properties;
using Melmevo.Core;

#endregion

namespace CircuitToolsV3.Implementations.Enums
{
	public enum Views
	{
		/// <summary>
		/// None is value 0 and is the only entry without a description.
		/// </summary>
		None,
		[LocalizableDescription(nameof(Resources.Views_Sessions), typeof(Resources))]
		Sessions,
		[LocalizableDescription(nameof(Resources.Views_Graph), typeof(Resources))]
		Graph,
		[LocalizableDescription(nameof(Resources.Views_Video), typeof(Resources))]
		Video,
		[LocalizableDescription(nameof(Resources.Views_Map), typeof(Resources))]
		Map,
		[LocalizableDescription(nameof(Resources.Views_Reset), typeof(Resources))]
		Reset,
	}
}
