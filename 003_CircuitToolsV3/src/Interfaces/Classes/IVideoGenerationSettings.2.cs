/*
 * Mutable settings for building a video from sessions. They cover source and destination paths,
 * ffmpeg and encoder options, and sector setup. Flags record which paths were not found and
 * whether the destination exists or was created.
 */
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Interfaces.Models;
using System.Collections.Generic;

namespace CircuitToolsV3.Interfaces.Classes;

public interface IVideoGenerationSettings
{
    ISessionsModel SourceSessions { get; set; }
    /// <summary>
    /// Nullable, so having no chosen session is distinct from index 0.
    /// </summary>
    int? SessionIndex { get; set; }
    /// <summary>
    /// Paths, not-found flags and file info are each held as a list of lists.
    /// </summary>
    List<List<bool>> SourceVideoPathsNotFound { get; set; }
    List<List<string>> SourceVideoPaths { get; set; }
    List<List<IVideoFileInfo>> SourceVideosInfoList { get; set; }
    string DestinationTitle { get; set; }
    string SourceFolder { get; set; }
    string SourceFileTitle { get; set; }
    string SourceVboPath { get; set; }
    string FfmpegPath { get; set; }
    string PlaceholderVideoPath { get; set; }
    int NumberOfSectors { get; set; }
    string AdditionalFilenameText { get; set; }
    SectorGenerationMode SectorType { get; set; }
    string CircuitName { get; set; }
    bool OverwriteDestinationFile { get; set; }
    string FileListPath { get; set; }
    Dictionary<string, string> Segments { get; set; }
    string DestinationVideoPath { get; set; }
    string EncoderOptions { get; set; }
    bool IdealLapNullOrEmpty { get; set; }
    bool DestinationFileCreated { get; set; }
    bool DestinationFileExists { get; set; }
    bool FfmpegPathNotFound { get; set; }
    bool PlaceholderVideoPathNotFound { get; set; }
    bool SourceVboPathNotFound { get; set; }
}
