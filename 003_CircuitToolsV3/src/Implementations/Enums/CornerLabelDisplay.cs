/*
 * Chooses which corner labels are shown: none, only those with notes, or all. Each option has a
 * resource key for its localised label.
 */
#region Using Directives

using CircuitToolsV3.Properties;
using Melmevo.Core;

#endregion

namespace CircuitToolsV3.Implementations.Enums
{
	public enum CornerLabelDisplay
	{
		[LocalizableDescription(nameof(Resources.CornerLabelDisplay_None), typeof(Resources))]
		None,
		[LocalizableDescription(nameof(Resources.CornerLabelDisplay_WithNotes), typeof(Resources))]
		WithNotes,
		[LocalizableDescription(nameof(Resources.CornerLabelDisplay_All), typeof(Resources))]
		All
	}
}
