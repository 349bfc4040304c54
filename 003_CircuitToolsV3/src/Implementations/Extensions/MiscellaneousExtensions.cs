/*
 * Helpers for WPF windows, enum display text, split-point comparison, the full-screen video player
 * and "|Full" lap-key suffixes. The window helpers walk Application.Current.Windows. The enum
 * helper reads field attributes and then application resource keys. The video helper resolves a
 * new view model from the service helper, fills it from an existing one and tags its key with
 * "|Full". The string helpers strip or test that suffix, so TrimFull undoes what
 * ToFullScreenVideoPlayerViewModel adds and keys from both players can be related.
 */
using CircuitToolsV3.Implementations.Converters;
using CircuitToolsV3.Implementations.Services;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.ViewModels;
using Melmevo.Core;
using Melmevo.DataSource;
using Melmevo.MathsChannel;
using Melmevo.DataTypes;
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;


namespace CircuitToolsV3.Implementations.Extensions;

public static class MiscellaneousExtensions
{
    /// <summary>
    /// Returns the first open window assignable to TWindow, in Application.Current.Windows order,
    /// so a derived window type also matches; null when there is no application or no such window.
    /// </summary>
    public static TWindow? FindWindow<TWindow>() where TWindow : Window
    {
        if (Application.Current is null)
        {
            return null;
        }

        foreach (Window window in Application.Current.Windows)
        {
            if (window is TWindow target)
            {
                return target;
            }
        }

        return null;
    }

    public static void BringToFront(this Window window)
    {
        // Restore a minimized window first so it is visible when it is activated.
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        window.Activate();
        // Setting Topmost and clearing it straight away lifts the window above the others without
        // leaving it pinned on top.
        window.Topmost = true;
        window.Topmost = false;
    }

    /// <summary>
    /// Returns the localized description string for this enumeration member (current <see cref="System.Threading.Thread.CurrentThread.CurrentUICulture"/>).<br/>
    /// Retrieves the <see cref="DescriptionAttribute.Description"/> of the <see cref="DescriptionAttribute"/> associated with the enumeration member.
    /// </summary>
    /// <param name="value">The enumerated value.</param>
    /// <returns>The localized description.</returns>
    public static string LocalizedString(this Enum value)
    {
        // GetField returns null when the text is not a declared member name, for example a
        // combined flags value or a cast number with no member, and the raw ToString text is then
        // used.
        FieldInfo? field = value.GetType().GetField(value.ToString());

        if (field == null)
        {
            return value.ToString();
        }

        LocalizableDescriptionAttribute[] attributes = (LocalizableDescriptionAttribute[])field.GetCustomAttributes(typeof(LocalizableDescriptionAttribute), false);
        // Falls back to the member name when the attribute is absent or its description is empty.
        var description = attributes.Length == 0 || string.IsNullOrEmpty(attributes[0].Description)
            ? value.ToString()
            : attributes[0].Description;

        // A resource key starting with "OverrideDescription_" plus the member text, spaces turned
        // into underscores, takes precedence, and that resource's value is what gets returned.
        var overrideKey = Application.Current.Resources.Keys.OfType<string>().FirstOrDefault(k => k.StartsWith("OverrideDescription_" + value.ToString().Replace(' ', '_')));

        return !string.IsNullOrEmpty(overrideKey)
            ? Application.Current.Resources[overrideKey]?.ToString() ?? description
            : description;
    }

    public static bool Matches(this SplitPoint? splitpoint, SplitPoint? compareTo)
    {
        // Null on either side, including both, counts as no match.
        if (splitpoint == null || compareTo == null)
        {
            return false;
        }
        // All four coordinate parts must agree within 1e-11 for the two points to match.
        var latitudeMatch = Maths.Compare((double)splitpoint.LatitudeMinutes, (double)compareTo.LatitudeMinutes, 0.00000000001) == ValueIs.Match;
        var longitudeMatch = Maths.Compare((double)splitpoint.LongitudeMinutes, (double)compareTo.LongitudeMinutes, 0.00000000001) == ValueIs.Match;
        var latitudeMinuteMatch = Maths.Compare((double)splitpoint.LatitudeMinutesMinus10, (double)compareTo.LatitudeMinutesMinus10, 0.00000000001) == ValueIs.Match;
        var longitudeMinuteMatch = Maths.Compare((double)splitpoint.LongitudeMinutesMinus10, (double)compareTo.LongitudeMinutesMinus10, 0.00000000001) == ValueIs.Match;
        return latitudeMatch && longitudeMatch && latitudeMinuteMatch && longitudeMinuteMatch;
    }

    /// <summary>
    /// Creates a full-screen copy of the video player view model; its key gets the suffix "|Full".
    /// </summary>
    public static IVideoPlayerViewModel ToFullScreenVideoPlayerViewModel(this IVideoPlayerViewModel source)
    {
        // The new view model comes from the service helper and is then filled field by field from
        // the source.
        var vm = IServiceHelper.GetService<IVideoPlayerViewModel>()!;

        // The "|Full" suffix keeps this key apart from the source key; TrimFull and EndsWithToken
        // strip it again so both players can be related.
        vm.Key = source.Key+"|Full";
        vm.Colour = source.Colour;
        vm.DisplayText = Properties.Resources.FullScreenPlayer;

        vm.StartFile = source.StartFile;
        vm.CurrentFile = source.CurrentFile;
        vm.EndFile = source.EndFile;
        vm.IsControllingPlayer = source.IsControllingPlayer;
        vm.StartTimeMilliseconds = source.StartTimeMilliseconds;
        vm.EndTimeMilliseconds   = source.EndTimeMilliseconds;
        vm.AviStartTimesMilliseconds     = source.AviStartTimesMilliseconds;
        vm.CombinedAviEndTimesMilliseconds = source.CombinedAviEndTimesMilliseconds;
        vm.CombinedStartTimeMilliseconds = source.CombinedStartTimeMilliseconds;
        vm.CombinedEndTimeMilliseconds   = source.CombinedEndTimeMilliseconds;
        vm.CombinedCurrentTimeMilliseconds = source.CombinedCurrentTimeMilliseconds;

        vm.DisplayName = source.DisplayName; // keep label consistent for now
        vm.MediaFiles = source.MediaFiles;
        vm.IsFullScreenPlayer = true;

        return vm;
    }
    
    /// <summary>
    /// Removes the "|Full" optional lapKey token ONLY at the end.
    /// </summary>
    public static string TrimFull(this string lapKey)
    {
        // Example: "Lap3|Full" gives "Lap3", while "Lap3|Full|A", null and empty keys are returned
        // unchanged; EndsWith here uses the default culture-sensitive comparison.
        if (string.IsNullOrEmpty(lapKey) || !lapKey.EndsWith("|Full"))
        {
            return lapKey;
        }

        return  lapKey[..^"|Full".Length];
    }

    /// <summary>
    /// Checks if the text ends with the token, respecting any optional lapKey suffixes.
    /// </summary>
    public static bool EndsWithToken(this string text, string token, StringComparison comparisonType = StringComparison.InvariantCultureIgnoreCase)
    {
        // If the token is the "|Full" suffix, perform a direct comparison without trimming.
        if (string.Equals(token, "|Full"))
        {
            // The suffix itself is tested on the untrimmed text with the default comparison,
            // ignoring comparisonType.
            return text.EndsWith("|Full");
        }
        
        // Example: "Lap3|A|Full" with token "|A" is true, because "|Full" is removed before the
        // test.
        return text.TrimFull().EndsWith(token, comparisonType);
    }

    /// <summary>
    /// Removes the given token from the end of the text if it exists.
    /// </summary>
    public static string TrimToken(this string text, string token)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        // Only one trailing copy is removed: "X|A|A" with token "|A" gives "X|A".
        if (!text.EndsWith(token))
        {
            return text;
        }

        return text[..^token.Length];
    }

    public static string GetToken(this string text)
    {
        // Returns everything before the last '|', so "Lap3|Full" gives "Lap3"; the text must
        // contain a '|', because LastIndexOf gives -1 otherwise and the range is then out of
        // bounds.
        var lastIndex = text.LastIndexOf('|');

        return text[..lastIndex];
    }
}
