/*
 * Chooses how the friction circle cursor is drawn: a simple ball, an alpha ball or a cross. Each
 * option has a resource key for its localised label.
 */
#region Using Directives

using CircuitToolsV3.Properties;
using Melmevo.Core;

#endregion

namespace CircuitToolsV3.Implementations.Enums
{
	public enum FrictionCircleCursorStyle
	{
		[LocalizableDescription(nameof(Resources.CoachFrictionCircleCursorSimpleBall), typeof(Resources))]
		SimpleBall,
		[LocalizableDescription(nameof(Resources.CoachFrictionCircleCursorAlphaBall), typeof(Resources))]
		AlphaBall,
		[LocalizableDescription(nameof(Resources.CoachFrictionCircleCursorCross), typeof(Resources))]
		Cross,
	}
}
