/*
 * Offers font size choices whose numeric values run from 12 to 22 in steps of 2. Casting a member
 * to int or double yields that number directly.
 */
#region Using Directives

using CircuitToolsV3.Properties;
using Melmevo.Core;

#endregion

namespace CircuitToolsV3.Implementations.Enums
{
	public enum FontSize
	{
		/// <summary>
		/// default(FontSize) is 0, which matches no member, since Small starts at 12.
		/// </summary>
		[LocalizableDescription(nameof(Resources.FontSize_Small), typeof(Resources))]
		Small = 12,
		[LocalizableDescription(nameof(Resources.FontSize_Medium), typeof(Resources))]
		Medium = 14,
		[LocalizableDescription(nameof(Resources.FontSize_Large), typeof(Resources))]
		Large = 16,
		[LocalizableDescription(nameof(Resources.FontSize_Large), typeof(Resources))]
		Larger = 18,
		[LocalizableDescription(nameof(Resources.FontSize_Large), typeof(Resources))]
		Largest = 20,
		[LocalizableDescription(nameof(Resources.FontSize_Large), typeof(Resources))]
		EvenLarger = 22,
	}
}
