/*
 * Holds the ffprobe and ffmpeg paths, source and session files, destination folder, sample
 * interval and the laps that a lap video export uses.
 */
namespace CircuitToolsV3.Interfaces.Classes;

public interface ILapExportSettings
{
    /// <summary>
    /// Only sets the tool paths, sources, session file and sample interval; DestinationFolder and
    /// LapInfo keep whatever they held before.
    /// </summary>
    public void SetInitialValues(string ffProbePath, string ffMpegPath, string[] sourceFilePaths, string sessionFilepath, double sampleInterval)
    {
        FfprobePath = ffProbePath;
        FfmpegPath = ffMpegPath;
        SourceFilePaths = sourceFilePaths;
        SessionFilename = sessionFilepath;
        SampleInterval = sampleInterval;
    }

    string FfprobePath { get; set; }
    string FfmpegPath { get; set; }
    string[] SourceFilePaths { get; set; }
    string SessionFilename { get; set; }
    string DestinationFolder { get; set; }
    double SampleInterval { get; set; }
    public List<ILapInfo> LapInfo { get; set; }
}
