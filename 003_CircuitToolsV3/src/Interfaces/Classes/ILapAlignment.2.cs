/*
 * Aligns a list of laps to a reference lap, using a sector number, a gate width in metres and a
 * graph mode.
 */
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Interfaces.Models;
using System.Collections.Generic;

namespace CircuitToolsV3.Interfaces.Classes;

public interface ILapAlignment
{
    void AlignLaps(List<ILapModel> iLapModels, ILapModel referenceLap, int sectorNumber, double gateWidthMetres, GraphMode graphMode);
}
