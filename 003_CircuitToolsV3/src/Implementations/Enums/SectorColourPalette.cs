/*
 * Chooses the colour scheme for sectors: alternating light, alternating dark, vibrant or high
 * contrast. Each scheme has a resource key for its localised name, and AlternatingLight is value
 * 0, the default.
 */
#region Using Directives

using CircuitToolsV3.Properties;
using Melmevo.Core;

#endregion

namespace CircuitToolsV3.Implementations.Enums
{
	public enum SectorColourPalette
	{
		[LocalizableDescription(nameof(Resources.SectorColourPalette_AlternatingLight), typeof(Resources))]
		AlternatingLight,
		[LocalizableDescription(nameof(Resources.SectorColourPalette_AlternatingDark), typeof(Resources))]
		AlternatingDark,
		[LocalizableDescription(nameof(Resources.SectorColourPalette_Vibrant), typeof(Resources))]
		Vibrant,
		[LocalizableDescription(nameof(Resources.SectorColourPalette_HighContrast), typeof(Resources))]
		HighContrast,
	}
}
