/*
 * Builds videos with ffmpeg. Generate stitches the ideal lap: for each sector it cuts the part of
 * the source lap's video that covers that sector and joins the cuts in sector order into one file
 * named by IVideoGenerationService.GetDestinationVideoPath. ExportLapVideo cuts one clip per lap.
 * A sample's position in its video is read from the AVIFileFrame (which file) and CombinedTime
 * (milliseconds into that file) channels. Every check that fails is recorded on the settings
 * object, and nothing is written then.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using Melmevo.DataSource;
using Melmevo.Utilities;

namespace CircuitToolsV3.Implementations.Services;

public class VideoGenerationService : IVideoGenerationService
{
    /// <summary>
    /// Used when the settings give no encoder options: H.264 video, AAC audio.
    /// </summary>
    private const string DefaultEncoderOptions = "-c:v libx264 -preset veryfast -crf 20 -c:a aac";

    public async Task Generate(IVideoGenerationSettings settings)
    {
        settings.DestinationFileCreated = false;
        if (!CheckPaths(settings) || settings.SourceSessions is null)
        {
            return;
        }

        var sessionsModel = settings.SourceSessions;
        // A session index asks for that session's ideal lap; none asks for the one across all sessions.
        var idealLapSources = settings.SessionIndex is int sessionIndex
            ? sessionsModel.SessionModels[sessionIndex].IdealLapSources?.Select(s => (sessionIndex: s.Item1, lapIndex: s.Item2)).ToList()
            : sessionsModel.IdealLapSources;
        settings.IdealLapNullOrEmpty = idealLapSources is null || idealLapSources.Count == 0;
        if (settings.IdealLapNullOrEmpty)
        {
            return;
        }

        settings.SourceFolder = Path.GetDirectoryName(settings.SourceVboPath) ?? string.Empty;
        settings.DestinationTitle = IVideoGenerationService.GetFileTitles(settings.SessionIndex, sessionsModel);
        settings.DestinationVideoPath = IVideoGenerationService.GetDestinationVideoPath(
            settings.SourceFolder,
            settings.DestinationTitle,
            IVideoGenerationService.SanitiseCircuitName(settings.CircuitName),
            settings.SectorType,
            settings.NumberOfSectors,
            settings.AdditionalFilenameText);
        settings.DestinationFileExists = File.Exists(settings.DestinationVideoPath);
        if (settings.DestinationFileExists && !settings.OverwriteDestinationFile)
        {
            return;
        }

        var workFolder = Path.Combine(Path.GetTempPath(), "CircuitToolsV3", Path.GetFileNameWithoutExtension(settings.DestinationVideoPath));
        Directory.CreateDirectory(workFolder);
        settings.Segments = new Dictionary<string, string>();
        var encoderOptions = string.IsNullOrWhiteSpace(settings.EncoderOptions) ? DefaultEncoderOptions : settings.EncoderOptions;

        for (var sector = 0; sector < idealLapSources!.Count; sector++)
        {
            var (sourceSessionIndex, lapIndex) = idealLapSources[sector];
            var lapModel = sessionsModel.SessionModels[sourceSessionIndex].LapModels[lapIndex];
            var segmentPath = Path.Combine(workFolder, $"sector-{sector + 1:D2}.mp4");
            var segment = GetSectorSegment(lapModel, sector, settings.SourceVideoPaths.ElementAtOrDefault(sourceSessionIndex));
            if (segment is null)
            {
                // A sector without video becomes a piece of the placeholder of the same length, so
                // the later sectors stay in step with the data.
                segment = (settings.PlaceholderVideoPath, 0, GetSectorDuration(lapModel, sector));
            }

            var arguments = string.Format(CultureInfo.InvariantCulture, "-y -ss {0:0.000} -t {1:0.000} -i \"{2}\" {3} \"{4}\"",
                segment.Value.start, segment.Value.length, segment.Value.path, encoderOptions, segmentPath);
            if (await RunFfmpeg(settings.FfmpegPath, arguments) != 0)
            {
                return;
            }

            settings.Segments[segmentPath] = segment.Value.path;
        }

        // The concat demuxer joins the cuts without encoding them again.
        settings.FileListPath = Path.Combine(workFolder, "segments.txt");
        await File.WriteAllLinesAsync(settings.FileListPath, settings.Segments.Keys.Select(p => $"file '{p.Replace("'", "'\\''")}'"));
        var concatArguments = $"-y -f concat -safe 0 -i \"{settings.FileListPath}\" -c copy \"{settings.DestinationVideoPath}\"";
        settings.DestinationFileCreated = await RunFfmpeg(settings.FfmpegPath, concatArguments) == 0 && File.Exists(settings.DestinationVideoPath);
        settings.DestinationFileExists = File.Exists(settings.DestinationVideoPath);
    }

    /// <summary>
    /// Cuts one clip per lap from the session's videos into the destination folder, named after
    /// the session file and the lap. A lap's start and end are given as times in its start file
    /// (seconds); a lap that runs into the next file is cut to the end of its start file.
    /// </summary>
    public void ExportLapVideo(ILapExportSettings settings)
    {
        if (!File.Exists(settings.FfmpegPath) || !Directory.Exists(settings.DestinationFolder))
        {
            return;
        }

        var sessionTitle = Path.GetFileNameWithoutExtension(settings.SessionFilename);
        foreach (var lapInfo in settings.LapInfo)
        {
            var sourceFile = PickFile(settings.SourceFilePaths, lapInfo.StartAviIndex);
            if (sourceFile is null)
            {
                continue;
            }

            // Named as the lap's exported data file expects its first video: <session>-<lap>_0001.
            var destination = Path.Combine(settings.DestinationFolder, $"{sessionTitle}-{lapInfo.Name}_0001{Path.GetExtension(sourceFile)}");
            var length = lapInfo.EndAviIndex == lapInfo.StartAviIndex ? $"-t {(lapInfo.EndSyncTime - lapInfo.StartSyncTime).ToString("0.000", CultureInfo.InvariantCulture)} " : string.Empty;
            var arguments = $"-y -ss {lapInfo.StartSyncTime.ToString("0.000", CultureInfo.InvariantCulture)} {length}-i \"{sourceFile}\" -c copy \"{destination}\"";
            RunFfmpeg(settings.FfmpegPath, arguments).GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// Records which required paths are missing; true only when all exist.
    /// </summary>
    private static bool CheckPaths(IVideoGenerationSettings settings)
    {
        settings.FfmpegPathNotFound = string.IsNullOrEmpty(settings.FfmpegPath) || !File.Exists(settings.FfmpegPath);
        settings.PlaceholderVideoPathNotFound = string.IsNullOrEmpty(settings.PlaceholderVideoPath) || !File.Exists(settings.PlaceholderVideoPath);
        settings.SourceVboPathNotFound = string.IsNullOrEmpty(settings.SourceVboPath) || !File.Exists(settings.SourceVboPath);
        settings.SourceFolderNotFound = settings.SourceVboPathNotFound || !Directory.Exists(Path.GetDirectoryName(settings.SourceVboPath));
        settings.SourceVideoPathsNotFound = settings.SourceVideoPaths.Select(session => session.Select(path => !File.Exists(path)).ToList()).ToList();
        return !settings.FfmpegPathNotFound && !settings.PlaceholderVideoPathNotFound && !settings.SourceVboPathNotFound && !settings.SourceFolderNotFound;
    }

    /// <summary>
    /// The file and the time span (seconds) of one sector of a lap, or null when the sector has
    /// no samples or its video file is missing. Sector k runs from the sample after
    /// SectorIndices[k - 1] to SectorIndices[k].
    /// </summary>
    private static (string path, double start, double length)? GetSectorSegment(ILapModel lapModel, int sector, List<string>? sessionVideoPaths)
    {
        if (sessionVideoPaths is null || lapModel.SectorIndices is null || sector >= lapModel.SectorIndices.Length || lapModel.SampleModels.Count == 0)
        {
            return null;
        }

        var firstIndex = sector == 0 ? 0 : Math.Min(lapModel.SectorIndices[sector - 1] + 1, lapModel.SampleModels.Count - 1);
        var lastIndex = Math.Min(lapModel.SectorIndices[sector], lapModel.SampleModels.Count - 1);
        var first = lapModel.SampleModels[firstIndex];
        var last = lapModel.SampleModels[lastIndex];
        var path = PickFile(sessionVideoPaths, (int)first.GetChannelValue(VBoxChannel.AVIFileFrame));
        if (path is null || !File.Exists(path))
        {
            return null;
        }

        var start = Math.Max(first.GetChannelValue(VBoxChannel.CombinedTime), 0) / 1000.0;
        // A sector that crosses into the next file keeps its data length, read from the samples.
        var length = (lastIndex - firstIndex + 1) * lapModel.SampleInterval;
        return (path, start, length);
    }

    private static double GetSectorDuration(ILapModel lapModel, int sector)
    {
        return lapModel.SectorTimesSectorToSector is { } times && sector < times.Count ? times[sector] : 0;
    }

    /// <summary>
    /// File numbers in the data count from 1; a number beyond the list is read that way, one
    /// within it as an index.
    /// </summary>
    private static string? PickFile(IReadOnlyList<string> paths, int fileNumber)
    {
        if (paths.Count == 0)
        {
            return null;
        }

        var index = fileNumber >= paths.Count ? fileNumber - 1 : fileNumber;
        return index >= 0 && index < paths.Count ? paths[index] : null;
    }

    private static async Task<int> RunFfmpeg(string ffmpegPath, string arguments)
    {
        try
        {
            var startInfo = new ProcessStartInfo(ffmpegPath, arguments) { CreateNoWindow = true, UseShellExecute = false };
            using var process = Process.Start(startInfo);
            if (process is null)
            {
                return -1;
            }

            await process.WaitForExitAsync();
            return process.ExitCode;
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception, false);
            return -1;
        }
    }
}
