/*
 * Font size choices whose underlying values are the sizes themselves, from 12 to 22 in steps of 2.
 */
using Melmevo.Core;

namespace CircuitToolsV3.Implementations.Enums;

public enum FontSize
{
    /// <summary>
    /// Casting a member to int gives its size, so Medium gives 14.
    /// </summary>
    [LocalizableDescription("FontSize_Small", typeof(Properties.Resources))]
    Small = 12,
    [LocalizableDescription("FontSize_Medium", typeof(Properties.Resources))]
    Medium = 14,
    [LocalizableDescription("FontSize_Large", typeof(Properties.Resources))]
    Large = 16,
    [LocalizableDescription("FontSize_Large", typeof(Properties.Resources))]
    Larger = 18,
    [LocalizableDescription("FontSize_Large", typeof(Properties.Resources))]
    Largest = 20,
    [LocalizableDescription("FontSize_Large", typeof(Properties.Resources))]
    EvenLarger = 22
}
