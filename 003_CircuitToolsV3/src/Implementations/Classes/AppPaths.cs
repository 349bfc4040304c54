using CircuitToolsV3.Properties;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Utils = Melmevo.Core.Network;

namespace CircuitToolsV3.Implementations.Classes
{
    internal static class AppPaths
    {
        /// <summary>
        /// Gets the resource entries that override channel descriptions
        /// </summary>
        public static List<DictionaryEntry> ChannelNameOverrides => channelNameOverridesBackingField ??= LoadChannelNameOverrides();
        private static List<DictionaryEntry> channelNameOverridesBackingField;

        public static string ResolveChannelName(string channelName)
        {
            var match = ChannelNameOverrides.FirstOrDefault(k => ((string)k.Key).StartsWith("OverrideDescription_" + channelName.Replace(' ', '_')));
            if (match.Value is string description && !string.IsNullOrEmpty(description))
            {
                return description;
            }

            return channelName;
        }

        private static List<DictionaryEntry> LoadChannelNameOverrides()
        {
            var resourceSet = Properties.Resources.ResourceManager.GetResourceSet(CultureInfo.InvariantCulture, true, true);
            var results = new List<DictionaryEntry>();

            if (resourceSet != null)
            {
                foreach (var entry in resourceSet)
                {
                    if (entry is DictionaryEntry typedEntry)
                    {
                        if (typedEntry.Key.ToString().StartsWith("OverrideDescription_", StringComparison.InvariantCultureIgnoreCase))
                        {
                            results.Add(typedEntry);
                        }
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Gets a value indicating whether an internet connection is accessible.
        /// </summary>
        public static bool IsInternetAccessible => Utils.InternetAvailable();

        /// <summary>
        /// Gets the directory where the application is located.
        /// </summary>
        public static string ApplicationFolder { get; } = Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location ?? string.Empty) ?? string.Empty;

        /// <summary>
        /// Gets the full path of the placeholder video file (no-video.mp4).
        /// </summary>
        public static string PlaceholderVideoPath { get; } = Path.Combine(ApplicationFolder, "Videos", "no-video.mp4");

        /// <summary>
        /// Gets the full path of the application log file.
        /// </summary>
        public static string LogFilePath { get; } = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "ExampleVendor", "Circuit Tools V3", "CircuitTools3.log");

        /// <summary>
        /// Gets the full path of the VLC version file.
        /// </summary>
        public static string VlcVersionPath { get; } = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "ExampleVendor", "Circuit Tools V3", "vlc-ver.txt");

        /// <summary>
        /// Gets the full path of the circuit offline map cache directory.
        /// </summary>
        public static string MapCacheDirectoryPath { get; } = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "ExampleVendor", "Circuit Tools V3");

        /// <summary>
        /// Gets the full path of the ideal video placeholder video
        /// </summary>
        public static string IdealPlaceholderPath { get; } = Path.Combine(ApplicationFolder, "Videos", "no-ideal-video.mp4");

        /// <summary>
        /// Gets the full path to the folder containing ffmpeg
        /// </summary>
        public static string FfmpegDirectoryPath { get; } = Path.Combine(ApplicationFolder, "Miscellaneous");

        /// <summary>
        /// Gets the full path to ffmpeg
        /// </summary>
        public static string FfmpegPath { get; } = Path.Combine(ApplicationFolder, "Miscellaneous", "ffmpeg.exe");

        /// <summary>
        /// Gets the full path to ffprobe
        /// </summary>
        public static string FfprobePath { get; } = Path.Combine(ApplicationFolder, "Miscellaneous", "ffprobe.exe");
    }
}
