/*
 * Describes the inputs of a lap video export: the ffprobe and ffmpeg paths, source files, session
 * file, sample interval and lap list.
 */
namespace CircuitToolsV3.Interfaces.Classes;

public interface ILapExportSettings
{
    /// <summary>
    /// Default interface method, callable only through an ILapExportSettings reference. It leaves
    /// LapInfo untouched.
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
    double SampleInterval { get; set; }
    List<ILapInfo> LapInfo { get; set; }
}
