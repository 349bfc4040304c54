/*
 * Chooses the map service (Google, Bing or Azure) or None, each with a resource key for its
 * display name. None is value 0 and the default.
 */
#region Using Directives

using CircuitToolsV3.Properties;
using Melmevo.Core;

#endregion

namespace CircuitToolsV3.Implementations.Enums
{
	public enum MapProviderType
	{
		[LocalizableDescription(nameof(Resources.MapProvider_None), typeof(Resources))]
		None,
		[LocalizableDescription(nameof(Resources.MapProvider_Google), typeof(Resources))]
		Google,
		[LocalizableDescription(nameof(Resources.MapProvider_Azure), typeof(Resources))]
		Bing,
		[LocalizableDescription(nameof(Resources.MapProvider_Azure), typeof(Resources))]
		Azure,
	}
}
