/*
 * Mutable export options behind ILapExportSettings. Lists, arrays and strings default to empty
 * rather than null, except DestinationFolder, which starts null.
 */
using CircuitToolsV3.Interfaces.Classes;
using System.Collections.Generic;

namespace CircuitToolsV3.Implementations.Classes;

public class LapExportSettings : ILapExportSettings
{
    public string DestinationFolder { get; set; }

    public double SampleInterval { get; set; }

    public List<ILapInfo> LapInfo { get; set; } = [];

    public string FfprobePath { get; set; } = string.Empty;

    public string FfmpegPath { get; set; } = string.Empty;

    public string[] SourceFilePaths { get; set; } = [];

    public string SessionFilename { get; set; } = string.Empty;
}
