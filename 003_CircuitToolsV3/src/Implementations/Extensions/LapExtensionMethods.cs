/*
 * Extension methods that build a lap's view model, keep its sector times and deltas current
 * against the session's reference lap, reset a lap's alignment and delta channels, and pull
 * channel samples out of laps. ToViewModel resolves a view model from the service container, fills
 * its identity fields and then calls RefreshLap. RefreshLap reads the reference lap from the
 * session service and the sector format, speed unit and decimal places from the general settings.
 * The sample helpers look up channel names through the localization service, so that service and
 * the lap's session must be available before they are called.
 */
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Services;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using Melmevo.DataSource;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CircuitToolsV3.Implementations.Extensions;

public static class LapExtensionMethods
{
    //creates a new ILapViewModel from an ILapModel

    public static ILapViewModel ToViewModel(this ILapModel iLapModel, LapType lapType)
    {
        // Resolved from the service container rather than constructed; only the fields set here
        // are filled before RefreshLap runs.
        var iLapViewModel = IServiceHelper.GetService<ILapViewModel>();
        iLapViewModel.Key = iLapModel.Key;
        // Ideal, Multi and All laps get a fixed localized label, or an empty string if the
        // resource is null; any other type shows the lap word and number, e.g. "Lap 3".
        iLapViewModel.DisplayName = lapType switch
        {
            LapType.Ideal => Properties.Resources.Ideal ?? string.Empty,
            LapType.Multi => Properties.Resources.Multi ?? string.Empty,
            LapType.All => Properties.Resources.All ?? string.Empty,
            _ => $"{Properties.Resources.Lap} {iLapModel.LapNumber}",
        };
        iLapViewModel.LapNumber = iLapModel.LapNumber;
        iLapViewModel.IsUnfinishedLap = iLapModel.IsUnfinishedLap;

        // Passing true means the deltas are worked out against the reference lap; the raw-copy
        // branch in RefreshLap is not taken.
        RefreshLap(iLapViewModel, iLapModel, true);

        return iLapViewModel;
    }

    public static void RefreshLap(this ILapViewModel iLapViewModel, ILapModel iLapModel, bool hasLapsSelected)
    {
        if (iLapViewModel == null)
        {
            return;
        }

        // A lap without sector times leaves the view model untouched, including Duration and Vmax.
        if (!iLapModel.SectorTimesSectorToSector.Any())
        {
            return;
        }

        var referenceLap = IServiceHelper.GetService<ISessionService>().GetReferenceLapModelAndViewModel().Item1;

        // A reference lap with no sectors stops the refresh, while a missing reference lap does
        // not.
        if (referenceLap != null && !referenceLap.SectorTimesSectorToSector.Any())
        {
            return;
        }

        var generalSettingsModel = IServiceHelper.GetService<IGeneralSettingsModel>();
        var isSectorToSector = generalSettingsModel.SectorTimeFormat == SectorTimeFormat.SectorToSector;

        // A NaN duration falls back to the sum of the sector-to-sector times, e.g. sectors of
        // 30.1, 28.4 and 31.5 give 90.0.
        iLapViewModel.Duration = double.IsNaN(iLapModel.Duration) ? iLapModel.SectorTimesSectorToSector.Sum() : iLapModel.Duration;
        // The conversion factor applies only when mph is selected, and rounding uses the
        // configured number of decimal places.
        iLapViewModel.Vmax = Math.Round(iLapModel.MaximumVelocity * (generalSettingsModel.SpeedUnits == SpeedUnit.MilesPerHour ? SpeedConstants.KilometresPerHourToMilesPerHour : 1), generalSettingsModel.DecimalPlaces);

        // Reference sectors use the same format as the lap's own sectors; with no reference lap
        // the list is empty.
        var refSectors = (isSectorToSector ? (referenceLap?.SectorTimesSectorToSector) : (referenceLap?.SectorTimesStartToSector)) ?? [];
        var sectors = isSectorToSector ? iLapModel.SectorTimesSectorToSector : iLapModel.SectorTimesStartToSector;

        var length = sectors.Count;
        var sectorTimes = new double[length];
        var sectorDeltas = new double[length];

        // Both arrays become copies of the lap's sectors, so the delta column shows raw times.
        if (referenceLap == null && !hasLapsSelected)
        {
            // We've just imported a lap and there's no selected reference lap.
            sectorTimes = sectors.ToArray();
            sectorDeltas = sectors.ToArray();
        }
        else
        {
            for (var i = 0; i < length; i++)
            {
                sectorTimes[i] = sectors[i];
                // The reference lap has 0 subtracted, so its deltas equal its own times; any
                // other lap gets its time minus the reference time, e.g. 30.1 against 29.8
                // gives 0.3, positive when this lap took longer. A sector the reference lap
                // lacks, or any sector with no reference lap, has 0 subtracted.
                sectorDeltas[i] = sectorTimes[i] - ((referenceLap != null && iLapModel == referenceLap) ? 0 : i < refSectors.Count ? refSectors[i] : 0);
            }
        }

        iLapViewModel.SectorTimes = [.. sectorTimes];
        iLapViewModel.SectorDeltas = [.. sectorDeltas];
    }

    /// <summary>
    /// A size of 0 means the sample count is used; both channels are replaced with new zero-filled
    /// lists, e.g. 1200 samples give two lists of 1200 zeros.
    /// </summary>
    public static void ResetAlignmentChannels(this ILapModel iLapModel, int newSize = 0)
    {
        if (newSize == 0)
        {
            newSize = iLapModel.SampleModels.Count;
        }

        iLapModel.AlignmentChannel = Enumerable.Repeat(0d, newSize).ToList();
        iLapModel.DeltaChannel = Enumerable.Repeat(0d, newSize).ToList();
    }

    public static void ResetDeltaChannel(this ILapModel iLapModel)
    {
        var name = LocalizationService.Instance["ChannelName_Delta"];

        // Without a localized delta channel name, nothing is reset.
        if (string.IsNullOrEmpty(name))
        {
            return;
        }

        // Zeroes the delta channel, in seconds, on both the regular and the alignment samples;
        // Session is assumed to be set.
        foreach (var sample in iLapModel.SampleModels)
        {
            sample.SetCalculatedChannel(iLapModel.Session!, name, 0, "s");
        }

        foreach (var sample in iLapModel.AlignmentSampleModels)
        {
            sample.SetCalculatedChannel(iLapModel.Session!, name, 0, "s");
        }
    }

    /// <summary>
    /// Samples from all laps are joined in lap order. An empty sector list keeps every sample;
    /// otherwise a sample is kept only if its sector-number value, truncated to int, is in the
    /// list. Values are then made absolute on request and NaN readings are dropped, e.g. -2.5, NaN,
    /// 3 with absoluteValues gives 2.5, 3.
    /// </summary>
    public static List<double> FilterSamples(this IEnumerable<ILapModel> iLapModels, List<int> sectors, ChannelWrapper channelWrapper, bool absoluteValues)
    {
        var sectorNumberChannel = LocalizationService.Instance["ChannelName_SectorNumber"] ?? string.Empty;

        return iLapModels
            .SelectMany(l => l.SampleModels.Where(s => !sectors.Any() || sectors.Contains((int)SampleExtensionMethods.GetChannelValue(s, sectorNumberChannel))))
            .Select(s =>
            {
                double value = SampleExtensionMethods.GetChannelValue(s, channelWrapper.Channel);
                return absoluteValues ? Math.Abs(value) : value;
            })
            .Where(x => !double.IsNaN(x))
            .ToList();
    }

    /// <summary>
    /// Same filter and value rules as the multi-lap overload, applied to one lap.
    /// </summary>
    public static List<double> FilterSamples(this ILapModel iLapModel, List<int> sectors, ChannelWrapper channelWrapper, bool absoluteValues)
    {
        var sectorNumberChannel = LocalizationService.Instance["ChannelName_SectorNumber"] ?? string.Empty;

        return iLapModel.SampleModels.Where(s => !sectors.Any() || sectors.Contains((int)SampleExtensionMethods.GetChannelValue(s, sectorNumberChannel)))
            .Select(s =>
            {
                double value = SampleExtensionMethods.GetChannelValue(s, channelWrapper.Channel);
                return absoluteValues ? Math.Abs(value) : value;
            })
            .Where(x => !double.IsNaN(x))
            .ToList();
    }

    public static List<double> GetElapsedSamples(this ILapModel iLapModel)
    {
        var elapsedTimeChannelName = LocalizationService.Instance["ChannelName_ElapsedTime"] ?? string.Empty;
        MelmevoChannel? elapsedTime = iLapModel.Session?.GetChannel(elapsedTimeChannelName);

        // A session without an elapsed-time channel yields an empty list.
        if (elapsedTime == null)
        {
            return [];
        }

        var elapsedTimes = iLapModel.SampleModels.Select(s => SampleExtensionMethods.GetChannelValue(s, elapsedTimeChannelName)).ToList();
        var convertedValues = UnitConversion.ConvertChannel(elapsedTimes, elapsedTime).Item2;
        var offsetStart = convertedValues[0];

        // Find offset start point (in secs) and apply correction to channel.
        for (var i = 0; i < convertedValues.Count; i++)
        {
            // The values are shifted so the first sample is 0, then rounded to 3 places, e.g.
            // 512.3, 512.35, 512.4 become 0, 0.05, 0.1.
            convertedValues[i] = Math.Round(convertedValues[i] - offsetStart, 3);
        }

        return convertedValues;
    }

    public static List<double> GetDistanceSamples(this ILapModel iLapModel)
    {
        var distanceChannelName = LocalizationService.Instance["ChannelName_Distance"] ?? string.Empty;
        MelmevoChannel? elapsedTime = iLapModel.Session?.GetChannel(distanceChannelName);

        if (elapsedTime == null)
        {
            return [];
        }

        var elapsedTimes = iLapModel.SampleModels.Select(s => SampleExtensionMethods.GetChannelValue(s, distanceChannelName)).ToList();
        var convertedValues = UnitConversion.ConvertChannel(elapsedTimes, elapsedTime).Item2;
        var offsetStart = convertedValues[0];

        // Find offset start point and apply correction to channel.
        for (var i = 0; i < convertedValues.Count; i++)
        {
            // Same start offset as for elapsed time, but without rounding.
            convertedValues[i] -= offsetStart;
        }

        return convertedValues;
    }

    /// <summary>
    /// Returns the aligned (channel) samples for the provided <param name="melmevoChannel">melmevoChannel</param> for the provided <param name="iLapModel">iLapModel</param>
    /// If the channel is cumulative e.g. Distance, the starting value is subtracted.
    /// </summary>
    public static List<double> GetAlignedSamples(this ILapModel iLapModel, MelmevoChannel melmevoChannel)
    {
        var graphViewModel = IServiceHelper.GetService<IGraphViewModel>();
        var axisData = graphViewModel.GetAxisData(iLapModel);
        // The lap is passed as reference only when its view model is flagged as the reference lap.
        var referenceLap = (IServiceHelper.GetService<ISessionService>().GetLapViewModel(iLapModel.Key)?.IsReferenceLap ?? false) ? iLapModel : null;
        // In All session mode the graph is always time-based, whatever mode the graph view model
        // holds.
        var graphMode = IServiceHelper.GetService<IGeneralSettingsModel>().SessionMode == SessionMode.All ? GraphMode.Time : graphViewModel.GraphMode;
        var dataPoints = IServiceHelper.GetService<IGraphService>().GenerateAlignmentDataPoints(iLapModel, melmevoChannel, axisData, graphMode, referenceLap != null, ChannelTypes.Standard).Item2;

        if (dataPoints == null || dataPoints.Count == 0)
        {
            // A null or empty set of data points gives an empty list.
            return new();
        }

        var values = dataPoints.Select(dp => dp.Y).ToList();

        // Non-cumulative channels are returned as they are; cumulative ones are shifted to start
        // at zero.
        if (!melmevoChannel.IsCumulativeChannel())
        {
            return values;
        }

        var offsetStart = values[0];

        for (var i = 0; i < values.Count; i++)
        {
            values[i] -= offsetStart;
        }

        return values;
    }

    public static bool IsWholeSession(this ILapModel iLapModel)
    {
        // A lap number of -1 marks the whole session.
        return iLapModel.LapNumber == -1;
    }
}
