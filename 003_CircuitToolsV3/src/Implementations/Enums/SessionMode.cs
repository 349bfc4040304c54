/*
 * Chooses whether a session is handled as separate laps or all at once, with localised label keys.
 */
#region Using Directives

using CircuitToolsV3.Properties;
using Melmevo.Core;

#endregion

namespace CircuitToolsV3.Implementations.Enums
{
	public enum SessionMode
	{
		[LocalizableDescription(nameof(Resources.SessionMode_Laps), typeof(Resources))]
		Laps,
		[LocalizableDescription(nameof(Resources.SessionMode_All), typeof(Resources))]
		All,
	}
}
