/*
 * Written for this project: names looked up from a string. A data file names its standard channels
 * with the logger's column names ("sats", "velocity kmh", "latacc", ...); the channel lists show
 * the standard channel's own name instead. A video player's key (the data file path, "|" and the
 * lap) leads back to the data file of its session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using Melmevo.Core;
using Melmevo.DataSource;

namespace CircuitToolsV3.Implementations.Extensions;

internal static class ChannelNameExtensions
{
    /// <summary>
    /// The logger's column names of the standard channels, short and long.
    /// </summary>
    private static readonly Dictionary<string, VBoxChannel> LoggedChannelNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["sats"] = VBoxChannel.Satellites,
        ["satellites"] = VBoxChannel.Satellites,
        ["time"] = VBoxChannel.UtcTime,
        ["lat"] = VBoxChannel.Latitude,
        ["long"] = VBoxChannel.Longitude,
        ["velocity"] = VBoxChannel.Speed,
        ["velocity kmh"] = VBoxChannel.Speed,
        ["heading"] = VBoxChannel.Heading,
        ["height"] = VBoxChannel.Height,
        ["vert-vel"] = VBoxChannel.VerticalVelocity,
        ["vertical velocity kmh"] = VBoxChannel.VerticalVelocity,
        ["longacc"] = VBoxChannel.LongitudinalAcceleration,
        ["latacc"] = VBoxChannel.LateralAcceleration,
        ["avifileindex"] = VBoxChannel.FileNumber,
        ["avisynctime"] = VBoxChannel.ElapsedTime,
    };

    /// <summary>
    /// The name to show for a channel the file names with a logger column name, e.g. "velocity kmh"
    /// gives "Speed"; an empty string when the name has no substitute.
    /// </summary>
    public static string GetNameForTransformChannelName(this string channelName)
    {
        if (channelName is null || !LoggedChannelNames.TryGetValue(channelName.Trim(), out var standardChannel))
        {
            return string.Empty;
        }

        var description = typeof(VBoxChannel).GetField(standardChannel.ToString())?.GetCustomAttribute<LocalizableDescriptionAttribute>()?.Description;
        return string.Equals(description, channelName, StringComparison.Ordinal) ? string.Empty : description ?? string.Empty;
    }

    /// <summary>
    /// The data file of the open session a player or lap key belongs to ("C:\data\run1.vbo|Lap3"
    /// gives "C:\data\run1.vbo" while that file is open); null for no key or no such session.
    /// </summary>
    public static string? GetPathOfDataSourceMatchingKey(this string? key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return null;
        }

        // A session's key is the full path of its data file.
        var sessionKey = key.Split('|')[0];
        return IServiceHelper.GetService<ISessionsModel>().SessionModels
            .FirstOrDefault(s => string.Equals(s.Key, sessionKey, StringComparison.OrdinalIgnoreCase))?.Key;
    }
}
