/*
 * The inputs and outcome of one video-generation run (see IVideoGenerationSettings). The nested
 * lists are per session, then per source video. The ffmpeg path is also offered statically
 * (the program's own copy), so the instance member is implemented explicitly.
 */
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;

namespace CircuitToolsV3.Implementations.Classes;

public class VideoGenerationSettings : IVideoGenerationSettings
{
    /// <summary>
    /// Where the program keeps its ffmpeg; a new settings object starts with this path.
    /// </summary>
    public static string FfmpegPath => AppPaths.FfmpegPath;

    public ISessionsModel? SourceSessions { get; set; }
    public int? SessionIndex { get; set; }
    public List<List<bool>> SourceVideoPathsNotFound { get; set; } = new List<List<bool>>();
    public List<List<string>> SourceVideoPaths { get; set; } = new List<List<string>>();
    public List<List<IVideoFileInfo>> SourceVideosInfoList { get; set; } = new List<List<IVideoFileInfo>>();
    public string DestinationTitle { get; set; } = string.Empty;
    public string SourceFolder { get; set; } = string.Empty;
    public string SourceFileTitle { get; set; } = string.Empty;
    public string SourceVboPath { get; set; } = string.Empty;
    string IVideoGenerationSettings.FfmpegPath { get; set; } = FfmpegPath;
    public string PlaceholderVideoPath { get; set; } = string.Empty;
    public int NumberOfSectors { get; set; }
    public string AdditionalFilenameText { get; set; } = string.Empty;
    public SectorGenerationMode SectorType { get; set; }
    public string CircuitName { get; set; } = string.Empty;
    public bool OverwriteDestinationFile { get; set; }
    public string? FileListPath { get; set; }
    public Dictionary<string, string>? Segments { get; set; }
    public string? DestinationVideoPath { get; set; }
    public string EncoderOptions { get; set; } = string.Empty;
    public bool IdealLapNullOrEmpty { get; set; }
    public bool DestinationFileCreated { get; set; }
    public bool DestinationFileExists { get; set; }
    public bool FfmpegPathNotFound { get; set; }
    public bool PlaceholderVideoPathNotFound { get; set; }
    public bool SourceFolderNotFound { get; set; }
    public bool SourceVboPathNotFound { get; set; }
}
