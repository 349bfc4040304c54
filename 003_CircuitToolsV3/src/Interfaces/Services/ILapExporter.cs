/*
 * Declares an internal contract for exporting lap data, with one method taking a file name, one a
 * settings object and one taking nothing.
 */
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Interfaces.Classes;

namespace CircuitToolsV3.Interfaces.Services;

internal interface ILapExporter
{
    void ExportReferenceLap(string filename);
    void ExportLapVbos(ILapExportSettings iLapExportSettings);
    void ExportAllLapsAndChannels();
}
