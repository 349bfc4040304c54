/*
 * Colour schemes for drawing sectors: two alternating shades plus vibrant and high-contrast sets,
 * each with a localised description.
 */
using Melmevo.Core;

namespace CircuitToolsV3.Implementations.Enums;

public enum SectorColourPalette
{
    /// <summary>
    /// AlternatingLight is 0, so it is the value when none is set.
    /// </summary>
    [LocalizableDescription("SectorColourPalette_AlternatingLight", typeof(Properties.Resources))]
    AlternatingLight,
    [LocalizableDescription("SectorColourPalette_AlternatingDark", typeof(Properties.Resources))]
    AlternatingDark,
    [LocalizableDescription("SectorColourPalette_Vibrant", typeof(Properties.Resources))]
    Vibrant,
    [LocalizableDescription("SectorColourPalette_HighContrast", typeof(Properties.Resources))]
    HighContrast
}
