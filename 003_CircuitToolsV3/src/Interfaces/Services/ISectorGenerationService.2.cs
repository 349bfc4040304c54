/*
 * Generates sector split points for a lap from a generation mode, a gate width in metres and a
 * sector count; elements of the returned list may be null.
 */
using Melmevo.DataSource;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Interfaces.Models;
using System.Collections.Generic;

namespace CircuitToolsV3.Interfaces.Services;

public interface ISectorGenerationService
{
    List<SplitPoint?> GenerateSectors(ILapModel iLapModel, SectorGenerationMode sectorGenerationMode,
        double gateWidthMetres, int sectorCount);
}
