using Melmevo.Core;
using Melmevo.DataSource;
using System;
using System.Linq;
using System.Reflection;
using System.Windows;


namespace CircuitToolsV3.Implementations.Extensions {

  public static class MiscellaneousExtensions {
    public static string LocalizedString(this Enum value) {
      // Get the LocalizableDescriptionAttribute for the enum value
      FieldInfo fieldInfo = value.GetType().GetField(value.ToString());
      if (fieldInfo == null) {
        // Fall back to the ToString method
        return value.ToString();
      }

      LocalizableDescriptionAttribute[] attributes =
        (LocalizableDescriptionAttribute[])fieldInfo.GetCustomAttributes(typeof(LocalizableDescriptionAttribute), false);

      string description = attributes.Length == 0 || string.IsNullOrEmpty(attributes[0].Description)
        ? value.ToString()
        : attributes[0].Description;

      var foundValue = Application.Current.Resources.Keys.OfType<string>()
        .FirstOrDefault(k => k.StartsWith($"OverrideDescription_{value.ToString().Replace(' ', '_')}"));
      if (!string.IsNullOrEmpty(foundValue))
        return Application.Current.Resources[foundValue]?.ToString() ?? description;

      return description;
    }

    public static bool Matches(this SplitPoint splitpoint, SplitPoint compareTo) {
      if (splitpoint == null || compareTo == null) { return false; }
      const double tol = 1e-11;
      bool latitudeCompare = Maths.Compare(splitpoint.LatitudeMinutes, compareTo.LatitudeMinutes, tol) == ValueIs.EqualTo;
      bool longitudeCompare = Maths.Compare(splitpoint.LongitudeMinutes, compareTo.LongitudeMinutes, tol) == ValueIs.EqualTo;
      bool latitudeMinus10Compare = Maths.Compare(splitpoint.LatitudeMinutesMinus10, compareTo.LatitudeMinutesMinus10, tol) == ValueIs.EqualTo;
      bool longitudeMinus10Compare = Maths.Compare(splitpoint.LongitudeMinutesMinus10, compareTo.LongitudeMinutesMinus10, tol) == ValueIs.EqualTo;
      return latitudeCompare && longitudeCompare && latitudeMinus10Compare && longitudeMinus10Compare;
    }

    /// <summary>
    /// Creates a new <see cref="Interfaces.ViewModels.IVideoPlayerViewModel"/> that is essentially a clone of <paramref name="source"/>
    /// but with <see cref="Interfaces.ViewModels.IVideoPlayerViewModel.IsFullScreenPlayer"/> set and the key marked with the full screen token
    /// </summary>
    /// <param name="source">the source <see cref="Interfaces.ViewModels.IVideoPlayerViewModel"/> to obtain settings and media files from</param>
    public static CircuitToolsV3.Interfaces.ViewModels.IVideoPlayerViewModel ToFullScreenVideoPlayerViewModel(this CircuitToolsV3.Interfaces.ViewModels.IVideoPlayerViewModel source) {
      var result = Interfaces.Classes.IServiceHelper.GetService<Interfaces.ViewModels.IVideoPlayerViewModel>();
      result.Key = source.Key + "|Full";
      result.Colour = source.Colour;
      result.DisplayText = "Full Screen Player";
      result.StartFile = source.StartFile;
      result.CurrentFile = source.CurrentFile;
      result.EndFile = source.EndFile;
      result.IsControllingPlayer = source.IsControllingPlayer;
      result.StartTimeMilliseconds = source.StartTimeMilliseconds;
      result.EndTimeMilliseconds = source.EndTimeMilliseconds;
      result.AviStartTimesMilliseconds = source.AviStartTimesMilliseconds;
      result.CombinedAviEndTimesMilliseconds = source.CombinedAviEndTimesMilliseconds;
      result.CombinedStartTimeMilliseconds = source.CombinedStartTimeMilliseconds;
      result.CombinedEndTimeMilliseconds = source.CombinedEndTimeMilliseconds;
      result.CombinedCurrentTimeMilliseconds = source.CombinedCurrentTimeMilliseconds;
      result.DisplayName = source.DisplayName;
      result.MediaFiles = source.MediaFiles;
      result.IsFullScreenPlayer = true;
      result.CurrentTimeMilliseconds = source.StartTimeMilliseconds + source.CurrentTimeMilliseconds;
      return result;
    }
    /// <summary>
    /// Removes the Full Screen token <c>|Full</c> of a particular (video) key
    /// </summary>
    public static string TrimFull(this string lapKey) {
      if (string.IsNullOrEmpty(lapKey)) { return lapKey; }
      // Determine result
      string result = lapKey.EndsWith("|Full") ?
        lapKey.Substring(0, lapKey.Length - "|Full".Length) : lapKey;
      return result;
    }
    /// <summary>
    /// Whether <paramref name="text"/> ends with the <paramref name="token"/>. Token is ignored if <paramref name="token"/>
    /// <c>== |Full</c>
    /// </summary>
    public static bool EndsWithToken(this string text, string token, StringComparison comparisonType = StringComparison.InvariantCultureIgnoreCase) {
      if (string.Equals(token, "|Full")) { return text.EndsWith("|Full"); }
      return text.TrimFull().EndsWith(token, comparisonType);
    }
    /// <summary>
    /// Removes the specified token from the <paramref name="text"/> if it exists.
    /// </summary>
    /// <param name="text">the source text which might have the <paramref name="token"/> at the end</param>
    /// <param name="token">the string token to be trimmed off the end of the token</param>
    public static string TrimToken(this string text, string token) {
      if (string.IsNullOrEmpty(text)) { return text; }
      // Determine result
      string result = text.EndsWith(token) ?
        text.Substring(0, text.Length - token.Length) : text;
      return result;
    }

    /// <summary>
    /// Gets the full key, minus the last | character
    /// </summary>
    public static string GetToken(this string text) {
      var trimFull = text.LastIndexOf('|');
      return text.Substring(0, trimFull);
    }

  }
}
