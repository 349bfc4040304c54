/*
 * Chooses how lap sectors are created: none, Equal, MaxSpeed, AccelDecel or user-defined. Each
 * mode has a localised label key.
 */
#region Using Directives

using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Properties;
using Melmevo.Core;

#endregion

namespace CircuitToolsV3.Implementations.Enums
{
	public enum SectorGenerationMode
	{
		[LocalizableDescription(nameof(Resources.SectorGenerationMode_None), typeof(Resources))]
		None,
		[LocalizableDescription(nameof(Resources.SectorGenerationMode_Equal), typeof(Resources))]
		Equal,
		/// <summary>
		/// MaxSpeed is Default-marked, while default(SectorGenerationMode) is None, value 0.
		/// Reading the attribute and zero-initialising therefore give different modes.
		/// </summary>
		[Default]
		[LocalizableDescription(nameof(Resources.SectorGenerationMode_MaxSpeed), typeof(Resources))]
		MaxSpeed,
		[LocalizableDescription(nameof(Resources.SectorGenerationMode_MaxMinSpeed), typeof(Resources))]
		AccelDecel,
		[LocalizableDescription(nameof(Resources.SectorGenerationMode_UserDefined), typeof(Resources))]
		UserDefined,
	}
}
