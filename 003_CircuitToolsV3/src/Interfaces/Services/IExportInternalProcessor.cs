/*
 * Writes lap data to files: the reference lap to a named file, laps according to export settings,
 * or every lap with every channel.
 */
using CircuitToolsV3.Interfaces.Classes;

namespace CircuitToolsV3.Interfaces.Services
{
    /// <summary>
    /// Exports lap data to files.
    /// </summary>
    internal interface IExportService
    {
        void ExportReferenceLap(string filename);
        void ExportLapVbos(ILapExportSettings iLapExportSettings);
        void ExportAllLapsAndChannels();
    }
}
