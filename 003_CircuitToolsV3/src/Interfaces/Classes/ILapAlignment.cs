/*
 * Aligns a list of laps to a reference lap at a given sector, using a gate width in metres and the
 * graph mode.
 */
#region Using Directives

using System.Collections.Generic;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Interfaces.Models;

#endregion

namespace CircuitToolsV3.Interfaces.Classes
{
	public interface ILapAlignment
	{
		void AlignLaps(List<ILapModel> iLapModels, ILapModel referenceLap, int sectorNumber, double gateWidthMetres, GraphMode graphMode);
	}
}
