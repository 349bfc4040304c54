/*
 * Produces a png still for a video file and caches it in a folder named after the running assembly
 * under the system temp directory. Construction empties that folder of earlier previews, skipping
 * files that are locked. GetPreviewImage returns the cached png when one exists for the path;
 * otherwise it runs the converter to extract one frame. Every failure comes back as an empty
 * string.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Services;

namespace CircuitToolsV3.Implementations.Services;

public class PreviewGeneratorService : ServiceBase, IPreviewGeneratorService
{
    public PreviewGeneratorService()
    {
        string outputDirectory = GetOutputDirectory();
        if (!Directory.Exists(outputDirectory))
        {
            return;
        }

        foreach (var file in Directory.GetFiles(outputDirectory))
        {
            try
            {
                File.Delete(file);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Stale preview files from previous runs that are still in use are left in place.
            }
        }
    }


    public string GetPreviewImage(string filePath)
    {
        // This method must always return a valid file path when exists (or at least an empty string).
        if (!File.Exists(filePath))
        {
            return string.Empty;
        }

        // The folder is created on each call because it may not exist yet or may have been removed
        // since construction.
        Directory.CreateDirectory(GetOutputDirectory());

        // The cache is keyed by the path text alone, so a later request for the same path returns
        // the existing png without running the converter.
        string previewPath = ConstructFilePath(filePath);
        if (File.Exists(previewPath))
        {
            return previewPath;
        }

        return GenerateAndSaveAsPngFormat(filePath, previewPath);
    }

    public string GetOutputDirectory()
    {
        return Path.Combine(Path.GetTempPath(), Assembly.GetExecutingAssembly().GetName().Name!);
    }

    private string GenerateAndSaveAsPngFormat(string videoPath, string previewPath)
    {
        var settings = IServiceHelper.GetService<IVideoGenerationSettings>();
        // The resolved settings object takes its converter path from the static
        // VideoGenerationSettings.FfmpegPath before the checks below.
        settings.FfmpegPath = ChannelNameResolver.FfmpegPath;
        if (settings.FfmpegPathNotFound || !Path.Exists(settings.FfmpegPath))
        {
            return string.Empty;
        }

        // The arguments make ffmpeg read the video and write only its first video frame. The image
        // format follows the .png extension of the output path.
        var startInfo = new ProcessStartInfo(settings.FfmpegPath!) { CreateNoWindow = true };
        startInfo.ArgumentList.Add("-i");
        startInfo.ArgumentList.Add(videoPath);
        startInfo.ArgumentList.Add("-frames:v");
        startInfo.ArgumentList.Add("1");
        startInfo.ArgumentList.Add(previewPath);
        using var process = Process.Start(startInfo);
        if (process is null)
        {
            return string.Empty;
        }

        // This blocks the calling thread until the converter exits, and a non-zero exit code means
        // no preview.
        process.WaitForExit();

        return process.ExitCode == 0 ? previewPath : string.Empty;
    }

    private string ConstructFilePath(string filePath)
    {
        // The 16-byte MD5 of the UTF-8 path becomes 24 Base64 characters, and any '/' is then
        // removed so the name stays inside the folder.
        return Path.Combine(GetOutputDirectory(), SanitizePath(Convert.ToBase64String(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(filePath)))) + ".png");
    }

    private static string SanitizePath(string path)
    {
        // Invalid path characters and both separators are removed, while '+' and '=' from Base64
        // are kept.
        char[] invalidChars = Path.GetInvalidPathChars().Concat(['\\', '/']).ToArray();

        return new string(path.Where(ch => !invalidChars.Contains(ch)).ToArray());
    }
}
