/*
 * Lists weather conditions, split by day and night for several of them, with a resource key for
 * each condition's localised name. Every member has an explicit number from 0 to 13. Reordering or
 * inserting members therefore leaves the values of existing ones unchanged.
 */
#region Using Directives

using CircuitToolsV3.Properties;
using Melmevo.Core;

#endregion

namespace CircuitToolsV3.Implementations.Enums
{
	public enum WeatherTypes
	{
		/// <summary>
		/// Undefined is 0 and has no description. default(WeatherTypes) and any unset value fall on
		/// it rather than on a real condition.
		/// </summary>
		Undefined = 0,
		[LocalizableDescription(nameof(Resources.WeatherType_ClearDay), typeof(Resources))]
		ClearDay = 1,
		[LocalizableDescription(nameof(Resources.WeatherType_ClearNight), typeof(Resources))]
		ClearNight = 2,
		[LocalizableDescription(nameof(Resources.WeatherType_CloudyDay), typeof(Resources))]
		CloudyDay = 3,
		[LocalizableDescription(nameof(Resources.WeatherType_CloudyNight), typeof(Resources))]
		CloudyNight = 4,
		[LocalizableDescription(nameof(Resources.WeatherType_FogDay), typeof(Resources))]
		FogDay = 5,
		[LocalizableDescription(nameof(Resources.WeatherType_FogNight), typeof(Resources))]
		FogNight = 6,
		[LocalizableDescription(nameof(Resources.WeatherType_HazeDay), typeof(Resources))]
		HazeDay = 7,
		[LocalizableDescription(nameof(Resources.WeatherType_HeavyRain), typeof(Resources))]
		HeavyRain = 8,
		[LocalizableDescription(nameof(Resources.WeatherType_Rain), typeof(Resources))]
		Rain = 9,
		[LocalizableDescription(nameof(Resources.WeatherType_MCloudyDay), typeof(Resources))]
		MCloudyDay = 10,
		[LocalizableDescription(nameof(Resources.WeatherType_MCloudyNight), typeof(Resources))]
		MCloudyNight = 11,
		[LocalizableDescription(nameof(Resources.WeatherType_Snow), typeof(Resources))]
		Snow = 12,
		[LocalizableDescription(nameof(Resources.WeatherType_ThunderStorm), typeof(Resources))]
		ThunderStorm = 13
	}
}
