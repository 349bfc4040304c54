/*
 * Reads theme colours from ThemeColors.xml and turns them into WPF resources. Every public entry
 * point resolves the file path again, preferring a Themes subfolder under the application base
 * directory to the base directory itself. LoadThemeColors picks the Theme element whose name
 * matches the requested theme and parses its Color entries. CreateResourceDictionary wraps those
 * values as brushes or colours, and GetCustomThemeBase reads which built-in theme the Custom theme
 * builds on. A missing file, bad XML or an absent theme produces null or Light instead of an
 * exception.
 */
using CircuitToolsV3.Implementations.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace CircuitToolsV3.Implementations.Themes;

/// <summary>
/// Helper class to load theme configurations from XML and create ResourceDictionaries.
/// </summary>
public static class ThemeConfigurationLoader
{
    private const string ConfigFileName = "ThemeColors.xml";
    /// <summary>
    /// Holds the last resolved path and is overwritten on every resolve, with an empty string when
    /// no file is found.
    /// </summary>
    private static string? configFilePath;

    /// <summary>
    /// Resolves the path to the theme configuration file.
    /// </summary>
    private static string ResolveConfigFilePath()
    {
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;

        // Check in Themes subfolder first
        var themesPath = Path.Combine(baseDir, "Themes", ConfigFileName);

        // Fallback to base directory
        var basePath = Path.Combine(baseDir, ConfigFileName);

        // The file system is checked on every call, so a file added or removed while the program
        // runs is noticed on the next call. An empty string means the file is in neither location.
        if (File.Exists(themesPath))
        {
            configFilePath = themesPath;
        }
        else if (File.Exists(basePath))
        {
            configFilePath = basePath;
        }
        else
        {
            configFilePath = string.Empty;
        }

        return configFilePath;
    }

    /// <summary>
    /// Gets the path to the ThemeColors.xml configuration file.
    /// </summary>
    public static string GetConfigFilePath() => ResolveConfigFilePath();

    /// <summary>
    /// Loads theme colors from the XML configuration file.
    /// </summary>
    /// <param name="theme">The theme to load (Dark, Light or Custom).</param>
    /// <returns>A dictionary of color keys and their values, or null if the file doesn't exist or the theme isn't found.</returns>
    public static Dictionary<string, Color>? LoadThemeColors(AppTheme theme)
    {
        var configPath = ResolveConfigFilePath();

        if (string.IsNullOrEmpty(configPath) || !File.Exists(configPath))
        {
            return null;
        }

        try
        {
            var doc = System.Xml.Linq.XDocument.Load(configPath);
            // Any theme other than Dark or Custom, Light included, reads the element named Light.
            var themeName = theme switch
            {
                AppTheme.Dark => "Dark",
                AppTheme.Custom => "Custom",
                _ => "Light"
            };

            // Names are compared case-sensitively and the first matching Theme element is used. A
            // missing root or no matching element returns null.
            var themeElement = doc.Root?.Elements("Theme")
                .FirstOrDefault(e => (string?)e.Attribute("name") == themeName);

            if (themeElement is null)
            {
                return null;
            }

            var colors = new Dictionary<string, Color>();

            // Entries with a missing or empty key or value are skipped. A value that
            // ColorConverter cannot read, such as a misspelt colour name, is dropped silently
            // while the rest still load. If a key repeats, its last value is kept.
            foreach (var colorElement in themeElement.Elements("Color"))
            {
                var key = (string?)colorElement.Attribute("key");
                var value = (string?)colorElement.Attribute("value");

                if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(value))
                {
                    try
                    {
                        // ColorConverter accepts hex forms and named colours; for example,
                        // "#FF0000" and "Red" both give opaque red.
                        var color = (Color)ColorConverter.ConvertFromString(value);
                        colors[key] = color;
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // A theme whose entries all fail to load gives null, the same result as a missing
            // theme.
            return colors.Count > 0 ? colors : null;
        }
        catch (Exception)
        {
            // Any failure to load or parse the XML is reported as null instead of being thrown.
            return null;
        }
    }

    /// <summary>
    /// Creates a ResourceDictionary from the loaded theme colors.
    /// </summary>
    /// <param name="theme">The theme to create (Dark, Light or Custom).</param>
    /// <returns>A ResourceDictionary with SolidColorBrush entries, or null if config couldn't be loaded.</returns>
    public static ResourceDictionary? CreateResourceDictionary(AppTheme theme)
    {
        var colors = LoadThemeColors(theme);

        if (colors is null)
        {
            return null;
        }

        var dictionary = new ResourceDictionary();

        // List of Color resource keys - these should be Color, not Brush
        var colorKeys = new HashSet<string>
        {
            "AppForegroundColor"
        };

        foreach (var kvp in colors)
        {
            // Only keys in colorKeys are stored as raw Color values. Every other key becomes a new
            // SolidColorBrush, including keys that are not in GetColorKeys. Example:
            // AppForegroundColor maps to a Color and AppForeground to a brush.
            if (colorKeys.Contains(kvp.Key))
            {
                // Store as Color resource
                dictionary[kvp.Key] = kvp.Value;
            }
            else
            {
                // Create a SolidColorBrush for the color
                var brush = new SolidColorBrush(kvp.Value);

                dictionary[kvp.Key] = brush;
            }
        }

        return dictionary;
    }

    /// <summary>
    /// Gets the base theme of the Custom theme from the configuration file.
    /// Returns Light when no file or Custom theme exists.
    /// </summary>
    public static AppTheme GetCustomThemeBase()
    {
        var configPath = ResolveConfigFilePath();

        if (string.IsNullOrEmpty(configPath) || !File.Exists(configPath))
        {
            return AppTheme.Light;
        }

        try
        {
            var doc = System.Xml.Linq.XDocument.Load(configPath);
            var custom = doc.Root?.Elements("Theme")
                .FirstOrDefault(e => (string?)e.Attribute("name") == "Custom");

            if (custom is null)
            {
                return AppTheme.Light;
            }

            // A missing baseTheme, or any value other than Dark in any letter case, gives Light.
            var baseTheme = (string?)custom.Attribute("baseTheme");
            return string.Equals(baseTheme, "Dark", StringComparison.OrdinalIgnoreCase)
                ? AppTheme.Dark
                : AppTheme.Light;
        }
        catch (Exception)
        {
            return AppTheme.Light;
        }
    }

    /// <summary>
    /// Gets the list of color keys that should be saved in theme configuration.
    /// </summary>
    public static List<string> GetColorKeys()
    {
        // A new list is built on every call, so callers may change it freely. It includes
        // AppForegroundColor, which CreateResourceDictionary stores as a Color instead of a brush.
        return new List<string>
        {
            "AppBackground",
            "AppBackgroundSecondary",
            "AppBackgroundTertiary",
            "AppBorder",
            "AppBorderLight",
            "AppForeground",
            "AppForegroundColor",
            "AppForegroundSecondary",
            "AppHover",
            "AppSelected",
            "ChartBackground",
            "GridLineBrush",
            "DataGridHeaderBackground",
            "DataGridHeaderBackgroundHover",
            "DataGridHeaderBackgroundSorted",
            "DataGridRowBackground",
            "DataGridRowBackgroundAlt",
            "DataGridRowHighlight",
            "DataGridGridLines",
            "RibbonBackground",
            "RibbonForeground",
            "RibbonAccent",
            "DividerColor"
        };
    }
}
