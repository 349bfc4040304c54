using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Interfaces.Models;
using Melmevo.DataSource;

namespace CircuitToolsV3.Interfaces.Services
{
    /// <summary>
    /// Service interface for generating sector boundaries along a circuit.
    /// </summary>
    public interface ISectorGenerationService
    {
        /// <summary>
        /// Generates sector split points along a circuit.
        /// </summary>
        /// <param name="iLapModel">The lap model containing distance and coordinate data.</param>
        /// <param name="sectorGenerationMode">
        /// The mode for detecting sectors: corners for corner-based sectors, or straights for straight-based sectors.
        /// </param>
        /// <param name="gateWidthMetres">Width of the start/finish gate in metres.</param>
        /// <param name="sectorCount">Number of sectors to generate.</param>
        /// <returns>List of calculated split points, ordered by distance.</returns>
        /// <exception cref="System.ArgumentException">Thrown when the distance channel is invalid or contains fewer than 2 samples.</exception>
        /// <exception cref="System.InvalidOperationException">Thrown when circuit geometry cannot be analyzed (e.g., insufficient geometry length).</exception>
        System.Collections.Generic.List<SplitPoint> GenerateSectors(
            ILapModel iLapModel,
            SectorGenerationMode sectorGenerationMode,
            double gateWidthMetres,
            int sectorCount);
    }
}
