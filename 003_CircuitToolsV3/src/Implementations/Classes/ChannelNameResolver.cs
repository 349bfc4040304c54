using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Melmevo.Core;
using IDataErrorInfo = System.ComponentModel.IDataErrorInfo;

namespace CircuitToolsV3.Implementations.Classes;

/// <summary>
/// Contains commonly used values across the Circuit Tools application.
/// </summary>
internal static class ChannelNameResolver
{
    #region Misc

    /// <summary>
    /// Gets a value indicating whether this instance is internet accessible.
    /// </summary>
    /// <value><c>true</c> if this instance is internet accessible; otherwise, <c>false</c>.</value>
    public static bool IsInternetAccessible => Network.InternetAvailable();

    /// <summary>
    /// Gets the application folder path.
    /// </summary>
    /// <value>The application folder.</value>
    public static string ApplicationFolder
    {
        get;
    } = Path.GetDirectoryName(Assembly.GetExecutingAssembly()?.Location ?? string.Empty) ?? string.Empty;

    /// <summary>
    /// Gets the path to the no-video placeholder
    /// </summary>
    /// <value>The placeholder path.</value>
    public static string PlaceholderVideoPath
    {
        get;
    } = Path.Combine(ApplicationFolder, "Videos", "no-video.mp4");

    /// <summary>
    /// Gets the log file path.
    /// </summary>
    /// <value>The log file path.</value>
    public static string LogFilePath
    {
        get;
    } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ExampleVendor",
        "Circuit Tools V3", "CircuitTools3.log");

    /// <summary>
    /// Gets the vlc version path.
    /// </summary>
    /// <value>The vlc version path.</value>
    public static string VlcVersionPath
    {
        get;
    } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ExampleVendor",
        "Circuit Tools V3", "vlc-ver.txt");

    /// <summary>
    /// Gets the System map cache directory path.
    /// </summary>
    /// <value>The map cache directory path.</value>
    public static string MapCacheDirectoryPath
    {
        get;
    } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ExampleVendor",
        "Circuit Tools V3");

    /// <summary>
    /// Gets the idealized video no placeholder path.
    /// </summary>
    /// <value>The path to no-ideal-video.mp4.</value>
    public static string IdealPlaceholderPath
    {
        get;
    } = Path.Combine(ApplicationFolder, "Videos", "no-ideal-video.mp4");

    /// <summary>
    /// Gets the path to the 'Miscellaneous' folder which contains ffmpeg.exe and ffprobe.exe.
    /// </summary>
    /// <value>The path.</value>
    public static string FfmpegDirectoryPath
    {
        get;
    } = Path.Combine(ApplicationFolder, "Miscellaneous");

    /// <summary>
    /// Gets the path to ffmpeg.exe.
    /// </summary>
    /// <value>The path.</value>
    public static string FfmpegPath
    {
        get;
    } = Path.Combine(ApplicationFolder, "Miscellaneous", "ffmpeg.exe");

    /// <summary>
    /// Gets the path to ffprobe.exe.
    /// </summary>
    /// <value>The path.</value>
    public static string FfprobePath
    {
        get;
    } = Path.Combine(ApplicationFolder, "Miscellaneous", "ffprobe.exe");

    #endregion
    #region Channel Name Overrides

    

    private static List<DictionaryEntry>? channelNameOverridesBackingField;

    /// <summary>
    /// Returns a list of channels that have an override value to be used instead of the name / description as defined in the library.
    /// </summary>
    public static List<DictionaryEntry> ChannelNameOverrides
    {
        get => channelNameOverridesBackingField ??= GetChannelNameOverrides();
    }

    /// <summary>
    /// Gets the name of the channel name overridden (if one exists)
    /// </summary>
    /// <param name="channelName">Name of the channel.</param>
    /// <returns>System.String.</returns>
    public static string ResolveChannelName(string channelName)
    {
        var keyValuePair =
            ChannelNameOverrides.FirstOrDefault(k =>
                ((string)k.Key).StartsWith($"OverrideDescription_{channelName.Replace(' ', '_')}"));
        if (keyValuePair.Value is string overrideDescription)
        {
            if (!string.IsNullOrEmpty(overrideDescription))
            {
                return overrideDescription;
            }
        }

        return channelName; //Fall back, return the original name if no override exists.
    }

    #endregion

    #region Helper Functions

    /// <summary>
    /// Returns a list of channels that have an override value.
    /// </summary>
    /// <returns>System.Collections.Generic.List&lt;System.Collections.DictionaryEntry&gt;.</returns>
    private static List<DictionaryEntry> GetChannelNameOverrides()
    {
        var resources = Properties.Resources.ResourceManager.GetResourceSet(
            System.Globalization.CultureInfo.InvariantCulture,
            true,
            true);
        List<DictionaryEntry> entries = new();
        if (resources is not null)
        {
            foreach (var entry in resources)
            {
                if (entry is DictionaryEntry dictionaryEntry)
                {
                    if (dictionaryEntry.Key.ToString()!
                        .StartsWith("OverrideDescription_", StringComparison.InvariantCultureIgnoreCase))
                    {
                        entries.Add(dictionaryEntry);
                    }
                }
            }
        }

        return entries;
    }

    #endregion
}
