// A replacement written for this project: the outside utilities library cannot be had.
namespace Melmevo.Utilities
{
    using System;
    using System.IO;
    using System.Linq;

    /// <summary>Where the outside programs that the application runs (video tools) are found.</summary>
    public static class RLAutomatedProcess
    {
        /// <summary>The ffmpeg program: beside the application, else on the PATH, else its bare name.</summary>
        public static string FfmpegPath => Find("ffmpeg");

        /// <summary>The ffprobe program: beside the application, else on the PATH, else its bare name.</summary>
        public static string FfprobePath => Find("ffprobe");

        private static string Find(string program)
        {
            var names = OperatingSystem.IsWindows() ? new[] { program + ".exe" } : new[] { program };
            var folders = new[] { AppContext.BaseDirectory, Path.Combine(AppContext.BaseDirectory, "ffmpeg") }
                .Concat((Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries));
            return folders.SelectMany(f => names.Select(n => Path.Combine(f, n))).FirstOrDefault(File.Exists) ?? names[0];
        }
    }
}
