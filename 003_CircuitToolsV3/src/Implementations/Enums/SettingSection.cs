/*
 * Names the sections of the settings screen, each with a resource key for its localised heading.
 * General is value 0, the default.
 */
#region Using Directives

using CircuitToolsV3.Properties;
using Melmevo.Core;

#endregion

namespace CircuitToolsV3.Implementations.Enums
{
	public enum SettingSection
	{
		[LocalizableDescription(nameof(Resources.SettingSection_General), typeof(Resources))]
		General,
		[LocalizableDescription(nameof(Resources.SettingSection_LapsAndSectors), typeof(Resources))]
		LapsAndSectors,
		[LocalizableDescription(nameof(Resources.SettingSection_Video), typeof(Resources))]
		Video,
		[LocalizableDescription(nameof(Resources.SettingSection_Chart), typeof(Resources))]
		Chart,
		[LocalizableDescription(nameof(Resources.SettingSection_TrackMap), typeof(Resources))]
		TrackMap,
		/// <summary>
		/// CoachAi is the only section without a description attribute.
		/// </summary>
		CoachAi,
	}
}
