/*
 * Chooses whether sector times run from the previous sector or from the lap start. SectorToSector
 * is both the Default-marked member and value 0.
 */
#region Using Directives

using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Properties;
using Melmevo.Core;

#endregion

namespace CircuitToolsV3.Implementations.Enums
{
	public enum SectorTimeFormat
	{
		[Default]
		[LocalizableDescription(nameof(Resources.SectorTimeFormat_SectorToSector), typeof(Resources))]
		SectorToSector,
		[LocalizableDescription(nameof(Resources.SectorTimeFormat_StartToSector), typeof(Resources))]
		StartToSector,
	}
}
