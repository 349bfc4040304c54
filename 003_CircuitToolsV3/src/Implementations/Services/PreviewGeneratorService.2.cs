/*
 * Caches a one-frame PNG preview for each existing file in a temp folder named after the running
 * assembly. The folder is emptied whenever the service is built. A preview's name comes from an
 * MD5 hash of the source path, so the same path reuses its PNG. Missing images are made by running
 * ffmpeg, and callers wait until it exits. An empty string means no preview.
 */
using System.Diagnostics;
using System.IO;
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
        var outputDirectory = GetOutputDirectory();

        if (!Directory.Exists(outputDirectory))
            return;

        // Files that throw IOException, such as ones still in use, are left in place so
        // construction never fails.
        foreach (var file in Directory.GetFiles(outputDirectory))
        {
            try
            {
                File.Delete(file);
            }
            catch (IOException)
            {
            }
        }
    }
    
    private static string GenerateHashForPath(string path) => Convert.ToBase64String(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(path)));
    
    /// <summary>
    /// Base64 hashes can hold '/', which would make a subfolder, so slashes are dropped, e.g.
    /// "ab/c+d==" becomes "abc+d==".
    /// </summary>
    private static string SanitizeTextForPath(string path) => new([.. path.Where(ch => !(Path.GetInvalidPathChars().Concat("\\/"))!.Contains(ch))]);

    public string GetPreviewImage(string filePath)
    {
        if (!File.Exists(filePath))
            return string.Empty;

        Directory.CreateDirectory(GetOutputDirectory());

        var previewPath = GetPreviewFilePath(filePath);

        // The async ffmpeg run is blocked on here, so this method returns only after generation
        // ends.
        return File.Exists(previewPath)
            ? previewPath
            : Task.Run(async () => await GeneratePreview(filePath, previewPath)).GetAwaiter().GetResult();
    }

    public string GetOutputDirectory()
    {
        return Path.Combine(Path.GetTempPath(), Assembly.GetExecutingAssembly().GetName().Name!);
    }

    private async Task<string> GeneratePreview(string videoPath, string previewPath)
    {
        var exportSettings = IServiceHelper.GetService<IVideoGenerationSettings>();
        exportSettings.FfmpegPath = ChannelNameResolver.FfmpegPath;
        // Returns empty when the ffmpeg path is flagged missing or does not exist on disk.
        if (exportSettings.FfmpegPathNotFound || !Path.Exists(exportSettings.FfmpegPath))
            return string.Empty;
        
        var startInfo = new ProcessStartInfo(exportSettings.FfmpegPath)
        {
            CreateNoWindow = true
        };
        startInfo.ArgumentList.Add("-i");
        startInfo.ArgumentList.Add(videoPath);
        // With "-frames:v 1", ffmpeg writes only the first video frame, in the format given by the
        // .png extension.
        startInfo.ArgumentList.Add("-frames:v");
        startInfo.ArgumentList.Add(1.ToString());
        startInfo.ArgumentList.Add(previewPath);
        
        using var process = Process.Start(startInfo);

        if (process is null)
            return string.Empty;

        await process.WaitForExitAsync();
        
        Console.WriteLine($"exit code {process.ExitCode} for preview generation at {previewPath}");
            
        // A non-zero exit code means failure, so callers get an empty string instead of a path.
        return process.ExitCode == 0 ? previewPath : string.Empty;
    }
    
    private string GetPreviewFilePath(string filePath) => Path.Combine(GetOutputDirectory(), SanitizeTextForPath(GenerateHashForPath(filePath)) + ".png");
}
