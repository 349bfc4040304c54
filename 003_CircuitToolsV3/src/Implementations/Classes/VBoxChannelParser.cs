/*
 * Turns a channel name string into a VBoxChannel, matching either an enum member name or a
 * member's localized description in a given UI culture. Each culture's description table is built
 * once by reflection and cached by culture name, so later lookups only scan the stored table.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Melmevo.Core;
using Melmevo.DataSource;

namespace CircuitToolsV3.Implementations.Classes;

public static class VBoxChannelParser
{
    private static readonly ConcurrentDictionary<string, Dictionary<string, VBoxChannel>> LocalizationCache = new();
    private static readonly object cultureLock = new object();

    public static VBoxChannel Parse(string potentialChannel, Func<string, string> preProcessing = null, bool ignoreCase = true, CultureInfo culture = null)
    {
        // By default the token _space_ becomes a real space; a failed parse yields
        // VBoxChannel.Empty instead of false.
        preProcessing ??= (arg) => arg.Replace("_space_", " ");

        return !TryParse(potentialChannel, out VBoxChannel result, preProcessing, ignoreCase, culture)
            ? VBoxChannel.Empty
            : result;
    }

    // Tries and parses the channel name from an unparsed string.
    public static bool TryParse(string value, out VBoxChannel result, Func<string, string> preProcessing, bool ignoreCase = true, CultureInfo culture = null)
    {
        result = VBoxChannel.Empty;

        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var channelName = preProcessing(value);

        // Spaces are stripped only for this enum-name attempt; the localized lookup below compares
        // the text with its spaces kept.
        if (Enum.TryParse(channelName.Replace(" ", string.Empty), ignoreCase, out result))
        {
            return true;
        }

        culture ??= CultureInfo.CurrentUICulture;
        var localizedNames = GetLocalizedNames(culture);
        var comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        // A linear scan lets ignoreCase choose the comparison even though the cached dictionary
        // ignores case; no match yields a default pair whose Key is null.
        var match = localizedNames.FirstOrDefault(x => string.Equals(x.Key, channelName, comparison));

        if (match.Key == null)
        {
            return false;
        }

        result = match.Value;

        return true;
    }

    private static Dictionary<string, VBoxChannel> GetLocalizationDictionary(CultureInfo culture)
    {
        var dictionary = new Dictionary<string, VBoxChannel>(StringComparer.OrdinalIgnoreCase);
        var enumType = typeof(VBoxChannel);

        // Only one table build runs at a time while the UI culture is switched so descriptions
        // resolve in the requested culture; finally restores the previous culture even if
        // reflection throws.
        lock (cultureLock)
        {
            var original = CultureInfo.CurrentUICulture;
            CultureInfo.CurrentUICulture = culture;

            try
            {
                foreach (var value in Enum.GetValues<VBoxChannel>())
                {
                    var field = enumType.GetField(value.ToString());

                    if (field == null) continue;

                    var attr = field.GetCustomAttribute<LocalizableDescriptionAttribute>();

                    if (attr != null)
                    {
                        try
                        {
                            attr.ClearCache();
                            var name = attr.Description;
                            if (!string.IsNullOrWhiteSpace(name))
                            {
                                // When two members share a description, the later one in enum
                                // order wins; attributes that throw are skipped so one entry
                                // cannot abort the table.
                                dictionary[name] = value;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            finally
            {
                CultureInfo.CurrentUICulture = original;
            }
        }

        return dictionary;
    }

    private static Dictionary<string, VBoxChannel> GetLocalizedNames(CultureInfo culture)
    {
        // Concurrent first calls may run the factory more than once for a culture, but only one
        // table is kept.
        return LocalizationCache.GetOrAdd(culture.Name, (_, culture) => GetLocalizationDictionary(culture), culture);
    }
}
