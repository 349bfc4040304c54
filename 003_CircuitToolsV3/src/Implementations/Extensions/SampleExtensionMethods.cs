/*
 * Reads and writes channel values on a logged sample and keeps the session's channel definitions
 * in step. A sample holds separate dictionaries for standard, calculated, CAN and maths channels.
 * Reads choose the dictionary from the channel kind and return NaN when nothing is found, and name
 * lookups also fall back to captured source-log dictionaries, caching any hit on the sample.
 * Writes always set the sample value but add a session definition only when none exists, so
 * existing descriptions survive. Copy helpers carry values and the shared source-log references
 * between samples, and the distance helpers scale coordinate differences by 1852.
 */
using Melmevo.DataSource;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using CircuitToolsV3.Implementations.Services;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;

namespace CircuitToolsV3.Implementations.Extensions;

public static class SampleExtensionMethods
{
    #region Get Channel Values Using ISampleModel Extension Methods

    public static double GetChannelValue(this ISampleModel iSampleModel, VBoxChannel vBoxChannel)
    {
        // NaN rather than zero marks a missing standard channel, so absent data is not mistaken
        // for a real zero reading.
        if (iSampleModel.StandardChannels.TryGetValue(vBoxChannel, out double value))
        {
            return value;
        }

        return double.NaN;
    }

    public static double GetChannelValue(this ISampleModel iSampleModel, string channelName)
    {
        // Lookup order is calculated, source calculated, CAN, source CAN, then maths, and the
        // first hit wins, so a name held in several dictionaries always resolves to the earliest
        // one.
        if (iSampleModel.CalculatedChannels.TryGetValue(channelName, out double calculatedChannelValue))
        {
            return calculatedChannelValue;
        }

        // If the requested CALCULATED channel is missing, fall back to the captured source log's value
        // and cache it as a live value.
        if (iSampleModel.SourceCalculatedChannels is not null
            && TryGetSourceChannel(iSampleModel.SourceCalculatedChannels, channelName, out var sourceCalcValue))
        {
            // Caching the source value means the next call for this name is answered by the first
            // lookup without scanning the source log again.
            iSampleModel.CalculatedChannels[channelName] = sourceCalcValue;
            return sourceCalcValue;
        }

        // Source calculated values are tried before live CAN values, so a CAN channel that shares
        // its name with a source calculated channel reads the calculated value.
        if (iSampleModel.CanChannels.TryGetValue(channelName, out double canChannelValue))
        {
            return canChannelValue;
        }

        // Same fallback for CAN channels sourced from the log.
        if (iSampleModel.SourceCanChannels is not null
            && TryGetSourceChannel(iSampleModel.SourceCanChannels, channelName, out var sourceCanValue))
        {
            // The value is cached on this sample's CAN dictionary only; the shared source
            // dictionary is not written.
            iSampleModel.CanChannels[channelName] = sourceCanValue;
            return sourceCanValue;
        }

        if (iSampleModel.MathsChannels.TryGetValue(channelName, out double mathsChannelValue))
        {
            return mathsChannelValue;
        }

        // NaN is returned when no dictionary holds the name.
        return double.NaN;
    }

    /// <summary>
    /// Looks up a channel from a captured source-log dictionary by exact name, falling back to
    /// a case/whitespace-insensitive match.
    /// </summary>
    private static bool TryGetSourceChannel(System.Collections.Generic.Dictionary<string, double> source, string channelName, out double value)
    {
        // The exact-key lookup is tried first; only on a miss is every entry scanned.
        if (source.TryGetValue(channelName, out value))
        {
            return true;
        }

        var trimmed = channelName.Trim();
        foreach (var kv in source)
        {
            // Example: " Speed " matches a key "speed ". When several keys differ only by case or
            // spaces, the first one in enumeration order wins.
            if (string.Equals(kv.Key.Trim(), trimmed, StringComparison.InvariantCultureIgnoreCase))
            {
                value = kv.Value;
                return true;
            }
        }

        // The value is zero on failure, but callers only use it when true is returned.
        value = 0;
        return false;
    }

    public static double GetChannelValue(this ISampleModel iSampleModel, MelmevoChannel melmevoChannel)
    {
        // A channel with no standard id is looked up by name, which searches the calculated, CAN
        // and maths dictionaries.
        if (melmevoChannel.StandardChannel == VBoxChannel.NotDefined) // Calculated or CAN
        {
            return GetChannelValue(iSampleModel, melmevoChannel.Name);
        }
        // else is Standard Channel
        return GetChannelValue(iSampleModel, melmevoChannel.StandardChannel);
    }

    /// <summary>
    /// Gets the value of a channel in a sample using the specified <see cref="NamedChannels"/>.
    /// </summary>
    /// <remarks>This method retrieves the <see cref="MelmevoChannel"/> associated with the specified <see
    /// cref="NamedChannels"/> from the Named Channels Model, and returns its value from the parameter <paramref name="iSampleModel"/>.</remarks>
    /// <param name="iSampleModel">The interface to the model containing channels and samples.</param>
    /// <param name="namedChannel">The named channel whose value is to be retrieved.</param>
    /// <returns>The value of the specified channel in the sample. Returns NaN if the named channel is not found.</returns>
    public static double GetChannelValue(this ISampleModel iSampleModel, NamedChannels namedChannel)
    {
        // The named-channel map is resolved from the service helper on every call; a missing entry
        // or a null channel gives NaN.
        var namedChannelsModel = IServiceHelper.GetService<INamedChannelsModel>();
        if (namedChannelsModel.NamedChannels.TryGetValue(namedChannel, out MelmevoChannel? channel) && channel is not null)
        {
            return GetChannelValue(iSampleModel, channel);
        }

        return double.NaN;
    }


    #endregion

    public static void SetChannel(this ISampleModel iSampleModel, ISessionModel iSessionModel, MelmevoChannel melmevoChannel)
    {
        // A standard id takes priority; any other channel that is not a recognised calculated name
        // is stored as CAN, so this path never writes a maths channel.
        if (melmevoChannel.StandardChannel != VBoxChannel.NotDefined)
        {
            iSampleModel.SetStandardChannel(iSessionModel, melmevoChannel.StandardChannel, melmevoChannel.Value);
        }
        else if (melmevoChannel.IsCalculatedChannel())
        {
            iSampleModel.SetCalculatedChannel(iSessionModel, melmevoChannel.Name, melmevoChannel.Value, melmevoChannel.Units);
        }
        else
        {
            iSampleModel.SetCanChannel(iSessionModel, melmevoChannel.Name, melmevoChannel.Value, melmevoChannel.Units);
        }
    }

    #region Set Channel Values Using ISampleModel Extension Methods
    /// <summary>
    /// Assigns a value to a channel in the sample model corresponding to the specified standard channel. Channel definition is added to the Session Model.
    /// </summary>
    public static void SetStandardChannel(this ISampleModel iSampleModel, ISessionModel iSessionModel, VBoxChannel vBoxChannel, double value)
    {
        // The indexer overwrites an existing value or adds a new one.
        iSampleModel.StandardChannels[vBoxChannel] = value;
        
        // don't want to overwrite the session descriptions.
        if (!iSessionModel.StandardChannels.TryGetValue(vBoxChannel, out _))
        {
            // The placeholder definition has zero value and, made without a name, takes the
            // channel's standard name; Add cannot meet a duplicate here because the key was just
            // found absent.
            iSessionModel.StandardChannels.Add(vBoxChannel, new MelmevoChannel(string.Empty, 0, vBoxChannel));
        }
    }

    /// <summary>
    /// Assigns a value to a channel in the sample model corresponding to the specified calculated channel. Channel definition is added to the Session Model.
    /// </summary>
    public static void SetCalculatedChannel(this ISampleModel iSampleModel, ISessionModel iSessionModel, string calculatedChannelName, double value)
    {
        iSampleModel.CalculatedChannels[calculatedChannelName] = value;

        // don't want to overwrite the session descriptions.
        if (!iSessionModel.CalculatedChannels.TryGetValue(calculatedChannelName, out _))
        {
            // Both the check and TryAdd leave an existing definition untouched.
            iSessionModel.CalculatedChannels.TryAdd(calculatedChannelName, new MelmevoChannel(calculatedChannelName, 0));
        }
    }

    /// <summary>
    /// Assigns a value to a channel in the sample model corresponding to the specified calculated channel. Channel definition is added to the Session Model.
    /// </summary>
    public static void SetCalculatedChannel(this ISampleModel iSampleModel, ISessionModel iSessionModel, string calculatedChannelName, double value, string units)
    {
        iSampleModel.CalculatedChannels[calculatedChannelName] = value;

        // don't want to overwrite the session descriptions.
        if (iSessionModel.CalculatedChannels.TryGetValue(calculatedChannelName, out MelmevoChannel? existingCalculatedChannel))
        {
            // An existing definition keeps its name and value; only its units change.
            existingCalculatedChannel.Units = units;
        }
        else
        {
            // A new definition gets the given units and a zero value.
            iSessionModel.CalculatedChannels[calculatedChannelName] = new MelmevoChannel(calculatedChannelName, 0, units);
        }
    }

    /// <summary>
    /// Assigns a value to a channel in the sample model corresponding to the specified CAN channel. Channel definition is added to the Session Model.
    /// </summary>
    public static void SetCanChannel(this ISampleModel iSampleModel, ISessionModel iSessionModel, string channelName, double channelValue)
    {
        iSampleModel.CanChannels[channelName] = channelValue;
        
        // don't want to overwrite the session descriptions.
        if (!iSessionModel.CanChannels.TryGetValue(channelName, out _))
        {
            iSessionModel.CanChannels.Add(channelName, new MelmevoChannel(channelName, 0));
        }
    }

    /// <summary>
    /// Assigns a value to a channel in the sample model corresponding to the specified CAN channel. Channel definition is added to the Session Model.
    /// </summary>
    public static void SetCanChannel(this ISampleModel iSampleModel, ISessionModel iSessionModel, string channelName, double channelValue, string units)
    {
        iSampleModel.CanChannels[channelName] = channelValue;

        // don't want to overwrite the session descriptions.
        if (iSessionModel.CanChannels.TryGetValue(channelName, out MelmevoChannel? existingCanChannel))
        {
            existingCanChannel.Units = units;
        }
        else
        {
            iSessionModel.CanChannels[channelName] = new MelmevoChannel(channelName, 0, units);
        }
    }

    /// <summary>
    /// Assigns a value to a channel in the sample model corresponding to the specified maths channel. Channel definition is added to the Session Model.
    /// </summary>
    public static void SetMathsChannel(this ISampleModel iSampleModel, ISessionModel iSessionModel, string channelName, double channelValue)
    {
        iSampleModel.MathsChannels[channelName] = channelValue;
        
        // don't want to overwrite the session descriptions.
        if (!iSessionModel.MathsChannels.TryGetValue(channelName, out _))
        {
            iSessionModel.MathsChannels.Add(channelName, new MelmevoChannel(channelName, 0));
        }
    }

    /// <summary>
    /// Assigns a value to a channel in the sample model corresponding to the specified maths channel. Channel definition is added to the Session Model.
    /// </summary>
    public static void SetMathsChannel(this ISampleModel iSampleModel, ISessionModel session, string channelName, double channelValue, string channelUnits)
    {
        iSampleModel.MathsChannels[channelName] = channelValue;

        // don't want to overwrite the session descriptions.
        var mathsChannel = session.MathsChannels.TryGetValue(channelName, out MelmevoChannel? existingMathsChannel);
        // A stored null entry is replaced with a new definition instead of being dereferenced.
        if (mathsChannel && existingMathsChannel is not null)
        {
            existingMathsChannel.Units = channelUnits;
        }
        else
        {
            session.MathsChannels[channelName] = new MelmevoChannel(channelName, 0, channelUnits);
        }
    }

    /// <summary>
    /// Sets the units for a standard channel in the session model.
    /// </summary>
    public static void SetChannelUnits(this ISessionModel session, VBoxChannel vBoxChannel, string units)
    {
        // Nothing happens when the session has no definition for this standard channel; no
        // definition is created here.
        if (session.StandardChannels.TryGetValue(vBoxChannel, out MelmevoChannel? existingStandardChannel))
        {
            existingStandardChannel.Units = units;
        }
    }

    /// <summary>
    /// Sets the units for the specified channel name in the session model. CAN or Calculated channel or Maths Channel.
    /// </summary>
    public static void SetChannelUnits(this ISessionModel session, string channelName, string units)
    {
        // CAN, then calculated, then maths definitions are searched, and only the first one found
        // is updated; a name in none of them is ignored.
        if (session.CanChannels.TryGetValue(channelName, out MelmevoChannel? existingCanChannel))
        {
            existingCanChannel.Units = units;
            return;
        }
        else if (session.CalculatedChannels.TryGetValue(channelName, out MelmevoChannel? existingCalculatedChannel))
        {
            existingCalculatedChannel.Units = units;
            return;
        }
        else if (session.MathsChannels.TryGetValue(channelName, out MelmevoChannel? existingMathsChannel))
        {
            existingMathsChannel.Units = units;
            return;
        }
    }
    #endregion


    #region List<ISampleModel>
    public static List<ISampleModel> Copy(this List<ISampleModel> iSampleModels)
    {
        // Each element is copied into a new sample resolved from the service helper, keeping list
        // order and count.
        var iSampleModelsCopy = new List<ISampleModel>(iSampleModels.Count);
        foreach (ISampleModel iSampleModel in iSampleModels)
        {
            iSampleModelsCopy.Add(iSampleModel.Copy(IServiceHelper.GetService<ISampleModel>()));
        }
        return iSampleModelsCopy;
    }
    #endregion

    #region ISampleModel
    /// <summary>
    /// Creates a new iSampleModel with the values entered
    /// </summary>
    public static ISampleModel Copy(this ISampleModel source, ISampleModel copy)
    {
        // Entries are merged into copy, so keys already on copy but missing from source stay as
        // they are.
        foreach (var calculatedChannel in source.CalculatedChannels.Keys)
        {
            copy.CalculatedChannels[calculatedChannel] = source.CalculatedChannels[calculatedChannel];
        }

        foreach (var canChannel in source.CanChannels.Keys)
        {
            copy.CanChannels[canChannel] = source.CanChannels[canChannel];
        }

        foreach (var mathsChannel in source.MathsChannels.Keys)
        {
            copy.MathsChannels[mathsChannel] = source.MathsChannels[mathsChannel];
        }

        foreach (var standardChannel in source.StandardChannels.Keys)
        {
            copy.StandardChannels[standardChannel] = source.StandardChannels[standardChannel];
        }

        // Preserve captured-source references through alignment/render/trim Copy chains.
        copy.SourceCalculatedChannels = source.SourceCalculatedChannels;
        // The source-log dictionaries are shared by reference, so every copy's fallback reads the
        // same captured data.
        copy.SourceCanChannels = source.SourceCanChannels;

        return copy;
    }

    /// <summary>
    /// Updates the given ISampleModel with the values entered.
    /// </summary>
    public static void CopyTo(this ISampleModel source, ISampleModel destination, bool preserveValues = true)
    {
        foreach (var calculatedChannel in source.CalculatedChannels.Keys)
        {
            // With preserveValues false, every source key is written as zero, giving the
            // destination the same channel layout without the readings.
            destination.CalculatedChannels[calculatedChannel] = preserveValues ? source.CalculatedChannels[calculatedChannel] : 0;
        }

        foreach (var canChannel in source.CanChannels.Keys)
        {
            destination.CanChannels[canChannel] = preserveValues ? source.CanChannels[canChannel] : 0;
        }

        foreach (var mathsChannel in source.MathsChannels.Keys)
        {
            destination.MathsChannels[mathsChannel] = preserveValues ? source.MathsChannels[mathsChannel] : 0;
        }

        foreach (var standardChannel in source.StandardChannels.Keys)
        {
            destination.StandardChannels[standardChannel] = preserveValues ? source.StandardChannels[standardChannel] : 0;
        }

        // Preserve captured-source references through alignment/render/trim Copy chains.
        destination.SourceCalculatedChannels = source.SourceCalculatedChannels;
        destination.SourceCanChannels = source.SourceCanChannels;
    }

    public static bool IsEmpty(this ISampleModel iSampleModel)
    {
        // Only the four live dictionaries count; a sample that holds only source-log data is still
        // empty.
        return iSampleModel.StandardChannels.Count == 0 &&
               iSampleModel.CalculatedChannels.Count == 0 &&
               iSampleModel.CanChannels.Count == 0 &&
               iSampleModel.MathsChannels.Count == 0;
    }
    #endregion

    #region List<MelmevoChannel>

    public static bool IsEmpty(this List<MelmevoChannel> channels)
    {
        return channels.Count == 0;
    }
    #endregion


    #region SplitPoints and Sample

    public static double DistanceBetween(this SplitPoint splitPoint, ISampleModel iSampleModel)
    {
        // Euclidean distance of the coordinate differences multiplied by 1852, the number of
        // metres in one minute of arc of latitude. Example: a split point 0.001 minutes north of
        // the sample with equal longitude gives 1.852. A sample without position channels gives
        // NaN.
        var lonDif = Math.Abs((double)splitPoint.LongitudeMinutes - iSampleModel.GetChannelValue(VBoxChannel.Longitude));
        var latDif = Math.Abs((double)splitPoint.LatitudeMinutes - iSampleModel.GetChannelValue(VBoxChannel.Latitude));
        var totalDif = Math.Sqrt(lonDif * lonDif + latDif * latDif);
        return 1852d * totalDif;
    }

    /// <summary>
    /// Returns the Distance between the split point and the split point defined in the parameter. 
    /// </summary>
    public static double DistanceBetween(this SplitPoint splitPoint, SplitPoint other)
    {
        // Same formula between two split points; the sign of each difference does not matter
        // because it is squared.
        var lonDif = (double)splitPoint.LongitudeMinutes - (double)other.LongitudeMinutes;
        var latDif = ((double)splitPoint.LatitudeMinutes - (double)other.LatitudeMinutes);
        var totalDif = Math.Sqrt(lonDif * lonDif + latDif * latDif);
        return 1852d * totalDif;
    }

    /// <summary>
    /// Returns the Distance between the provided samples
    /// </summary>
    public static double DistanceBetween(this ISampleModel iSampleModel, ISampleModel otherSampleModel)
    {
        // A missing position channel on either sample is NaN and makes the result NaN.
        var lonDif = iSampleModel.GetChannelValue(VBoxChannel.Longitude) - otherSampleModel.GetChannelValue(VBoxChannel.Longitude);
        var latDif = iSampleModel.GetChannelValue(VBoxChannel.Latitude) - otherSampleModel.GetChannelValue(VBoxChannel.Latitude);
        var totalDif = Math.Sqrt(lonDif * lonDif + latDif * latDif);
        return 1852d * totalDif;

    }
    #endregion

    #region Extension methods to decide how to store channels to a serialiser
    public static bool IsCumulativeChannel(this MelmevoChannel melmevoChannel)
    {
        // Channel names come from the localization service on each call, so matching follows the
        // current language.
        var elapsedTimeChannelName = LocalizationService.Instance["ChannelName_ElapsedTime"];
        var distanceChannelName = LocalizationService.Instance["ChannelName_Distance"];
        var cumulativeChannels = new [] { elapsedTimeChannelName, distanceChannelName };
        // The calculated check only rules out standard channels, since any non-standard channel
        // with one of these names already counts as calculated.
        return melmevoChannel.IsCalculatedChannel() && cumulativeChannels.Any(c => IsChannelNameEquals(melmevoChannel.Name, c));
    }

    public static bool IsSkipInterpolationChannel(this MelmevoChannel melmevoChannel)
    {
        // Delta matches by its localized name, while "CoastingChannel" is a fixed name that
        // matches in every language; the channel type is not checked.
        return IsChannelNameEquals(melmevoChannel.Name, LocalizationService.Instance["ChannelName_Delta"])
               || IsChannelNameEquals(melmevoChannel.Name, "CoastingChannel");
    }

    private static bool IsChannelNameEquals(string? channelName, string? localizedName)
    {
        // Comparison ignores case and surrounding spaces, and two null names compare equal.
        return string.Equals(channelName?.Trim(), localizedName?.Trim(), StringComparison.InvariantCultureIgnoreCase);
    }
    #endregion

    public static Segment2D GetSegmentFromSample(this ILapModel iLapModel, int index)
    {
        // Missing localization entries become empty names, whose lookups then give NaN unless a
        // channel is actually named with an empty string.
        var elapsedTimeChannelName = LocalizationService.Instance["ChannelName_ElapsedTime"] ?? string.Empty;
        var distanceChannelName = LocalizationService.Instance["ChannelName_Distance"] ?? string.Empty;
        var sectorNumberChannelName = LocalizationService.Instance["ChannelName_SectorNumber"] ?? string.Empty;// "Sector Number";

        // The index picks the alignment sample and is also stored on the segment so it can be
        // traced back to that sample.
        var alignmentSampleModel = iLapModel.AlignmentSampleModels[index];
        return new Segment2D()
        {
            Speed = alignmentSampleModel.GetChannelValue(VBoxChannel.GpsSpeed),
            Distance = alignmentSampleModel.GetChannelValue(distanceChannelName),
            Time = alignmentSampleModel.GetChannelValue(elapsedTimeChannelName),
            Longitude = alignmentSampleModel.GetChannelValue(VBoxChannel.Longitude),
            Latitude = alignmentSampleModel.GetChannelValue(VBoxChannel.Latitude),
            Index = index,
            SectorNumber = alignmentSampleModel.GetChannelValue(sectorNumberChannelName)
        };
    }

    public static double PositionalDistanceTo(this Segment2D segmentA, Segment2D segmentB)
    {
        // Same 1852 scaling as DistanceBetween, applied to segment coordinates.
        var lonDif = Math.Abs(segmentA.Longitude - segmentB.Longitude);
        var latDif = Math.Abs(segmentA.Latitude - segmentB.Latitude);
        var totalDif = Math.Sqrt(lonDif * lonDif + latDif * latDif);
        return 1852d * totalDif;
    }

    /// <summary>
    /// there is still some confusion between the different types of channel names that are stored in log files and the type in session models and samples.
    /// This convenience method tells you what channel type they are.
    /// </summary>
    public static bool IsCalculatedChannel(this MelmevoChannel melmevoChannel)
    {
        // A standard channel id always means not calculated, whatever the channel's name.
        if (melmevoChannel.StandardChannel != VBoxChannel.NotDefined)
        {
            return false;
        }

        // Any other channel counts as calculated only when its name matches one of these eight
        // localized names; CAN and maths channels give false.
        var calculatedChannelNames = new[]
        {
            LocalizationService.Instance["ChannelName_CombinedAcceleration"], 
            LocalizationService.Instance["ChannelName_Distance"],
            LocalizationService.Instance["ChannelName_ElapsedTime"],
            LocalizationService.Instance["ChannelName_LateralAcceleration"],
            LocalizationService.Instance["ChannelName_LongitudinalAcceleration"],
            LocalizationService.Instance["ChannelName_SectorNumber"],
            LocalizationService.Instance["ChannelName_Delta"],
            LocalizationService.Instance["ChannelName_SampleNumber"]
        };
        return calculatedChannelNames.Any(c => IsChannelNameEquals(melmevoChannel.Name, c));
    }

    /// <summary>
    /// Determines whether the specified channel is an acceleration channel based on its name or associated standard channel.
    /// </summary>
    public static bool IsAccelerationChannel(this MelmevoChannel melmevoChannel)
    {
        // Raw and smoothed acceleration match by standard id; the three derived acceleration
        // channels match by localized name.
        return (melmevoChannel.StandardChannel == VBoxChannel.AccelerationRaw) ||
               (melmevoChannel.StandardChannel == VBoxChannel.AccelerationSmoothed) ||
               IsChannelNameEquals(melmevoChannel.Name, LocalizationService.Instance["ChannelName_CombinedAcceleration"]) ||
               IsChannelNameEquals(melmevoChannel.Name, LocalizationService.Instance["ChannelName_LateralAcceleration"]) ||
               IsChannelNameEquals(melmevoChannel.Name, LocalizationService.Instance["ChannelName_LongitudinalAcceleration"]);
    }

    /// <summary>
    /// Returns a list of channel values from a collection of ISampleModel objects for the specified VBox channel.
    /// </summary>
    public static List<double> GetChannelValues(this List<ISampleModel> sampleModels, VBoxChannel channel)
    {
        // One entry per sample in list order; missing channels appear as NaN, so positions stay
        // aligned with the samples.
        return sampleModels.Select(s => s.GetChannelValue(channel)).ToList();
    }

    /// <summary>
    /// Returns a list of channel values from a collection of ISampleModel objects for the specified channel name.
    /// </summary>
    public static List<double> GetChannelValues(this List<ISampleModel> sampleModels,string channelName)
    {
        // Name lookups can cache source-log values onto each sample as a side effect.
        return sampleModels.Select(s => s.GetChannelValue(channelName)).ToList();
    }
}
