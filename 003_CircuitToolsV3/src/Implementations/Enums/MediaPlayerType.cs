/*
 * Selects the video playback engine, VLC or FFME, with localised names. VLC is value 0, the
 * default.
 */
#region Using Directives

using CircuitToolsV3.Properties;
using Melmevo.Core;

#endregion

namespace CircuitToolsV3.Implementations.Enums
{
	public enum MediaPlayerType
	{
		[LocalizableDescription(nameof(Resources.MediaPlayerType_VLC), typeof(Resources))]
		VLC,
		[LocalizableDescription(nameof(Resources.MediaPlayerType_FFME), typeof(Resources))]
		FFME,
	}
}
