/*
 * Gathers every input and outcome of one video-generation run behind a single mutable contract. It
 * holds the source sessions with an optional session index, and nested lists of source video
 * paths, their not-found flags and file info. It also holds tool, placeholder and output paths,
 * sector settings and encoder options, plus boolean flags recording missing paths, an empty ideal
 * lap and the destination file's state.
 */
namespace CircuitToolsV3.Interfaces.Classes;
public interface IVideoGenerationSettings
{
    Models.ISessionsModel? SourceSessions { get; set; }
    int? SessionIndex { get; set; }
    /// <summary>
    /// Every member has a setter, so each flag reports only what a caller last wrote; nothing in
    /// this contract checks the file system itself.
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
    Implementations.Enums.SectorGenerationMode SectorType { get; set; }
    string CircuitName { get; set; }
    bool OverwriteDestinationFile { get; set; }
    string? FileListPath { get; set; }
    Dictionary<string,string>? Segments { get; set; }
    string? DestinationVideoPath { get; set; }
    string EncoderOptions { get; set; }
    bool IdealLapNullOrEmpty { get; set; }
    bool DestinationFileCreated { get; set; }
    bool DestinationFileExists { get; set; }
    bool FfmpegPathNotFound { get; set; }
    bool PlaceholderVideoPathNotFound { get; set; }
    bool SourceFolderNotFound { get; set; }
    bool SourceVboPathNotFound { get; set; }
}
