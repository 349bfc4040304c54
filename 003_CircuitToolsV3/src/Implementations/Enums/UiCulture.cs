/*
 * Lists the interface languages, with a resource key for each language's localised name. English
 * is both the Default-marked member and value 0.
 */
#region Using Directives

using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Properties;
using Melmevo.Core;

#endregion

namespace CircuitToolsV3.Implementations.Enums
{
	public enum UiCulture
	{
		[Default]
		[LocalizableDescription(nameof(Resources.UiLanguage_English), typeof(Resources))]
		English,
		[LocalizableDescription(nameof(Resources.UiLanguage_French), typeof(Resources))]
		French,
		[LocalizableDescription(nameof(Resources.UiLanguage_German), typeof(Resources))]
		German,
		[LocalizableDescription(nameof(Resources.UiLanguage_Italian), typeof(Resources))]
		Italian,
		[LocalizableDescription(nameof(Resources.UiLanguage_Portuguese), typeof(Resources))]
		Portuguese,
		[LocalizableDescription(nameof(Resources.UiLanguage_Spanish), typeof(Resources))]
		Spanish,
		[LocalizableDescription(nameof(Resources.UiLanguage_Japanese), typeof(Resources))]
		Japanese,
		[LocalizableDescription(nameof(Resources.UiLanguage_Chinese), typeof(Resources))]
		Chinese,
		/// <summary>
		/// Undefined sits at 0x4000, far past the languages numbered 0 to 7, so languages added
		/// after Chinese stay clear of it. Unlike the languages, it has no description.
		/// </summary>
		Undefined = 0x4000,
	}
}
