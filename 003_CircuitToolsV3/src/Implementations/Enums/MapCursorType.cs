/*
 * Chooses the marker drawn at the current position on the track map. The options run from none
 * through dot, cross and rectangle to car, Formula1 and custom shapes, each with a localised label
 * key.
 */
#region Using Directives

using Melmevo.Core;

using CircuitToolsV3.Properties;

#endregion

namespace CircuitToolsV3.Implementations.Enums
{
	public enum MapCursorType
	{
		/// <summary>
		/// None is value 0 and so the default for any unset field of this type.
		/// </summary>
		[LocalizableDescription(nameof(Resources.MapCursorType_None), typeof(Resources))]
		None,
		[LocalizableDescription(nameof(Resources.MapCursorType_Dot), typeof(Resources))]
		Dot,
		[LocalizableDescription(nameof(Resources.MapCursorType_Cross), typeof(Resources))]
		Cross,
		[LocalizableDescription(nameof(Resources.MapCursorType_Rectangle), typeof(Resources))]
		Rectangle,
		[LocalizableDescription(nameof(Resources.MapCursorType_Car), typeof(Resources))]
		Car,
		[LocalizableDescription(nameof(Resources.MapCursorType_Formula1), typeof(Resources))]
		Formula1,
		[LocalizableDescription(nameof(Resources.MapCursorType_Custom), typeof(Resources))]
		Custom,
	}
}
