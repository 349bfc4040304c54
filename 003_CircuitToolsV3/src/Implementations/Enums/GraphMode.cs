/*
 * Chooses whether graphs are plotted by distance, position or time, with localised label keys.
 */
#region Using Directives

using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Properties;
using Melmevo.Core;

#endregion

namespace CircuitToolsV3.Implementations.Enums
{
	public enum GraphMode
	{
		[LocalizableDescription(nameof(Resources.GraphMode_Distance), typeof(Resources))]
		Distance,
		/// <summary>
		/// Position carries the Default marker, but default(GraphMode) is Distance, value 0. The
		/// two ways of getting a default therefore differ.
		/// </summary>
		[Default]
		[LocalizableDescription(nameof(Resources.GraphMode_Position), typeof(Resources))]
		Position,
		[LocalizableDescription(nameof(Resources.GraphMode_Time), typeof(Resources))]
		Time,
	}
}
