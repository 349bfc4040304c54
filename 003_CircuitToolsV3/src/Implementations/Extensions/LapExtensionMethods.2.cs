/*
 * Extension methods that turn lap models into display-ready values. They build and refresh a lap
 * view model with duration, top speed, and sector times and deltas against the session's reference
 * lap. They also zero the alignment and delta channels and pull channel samples for a lap, either
 * filtered by sector, rebased to start at zero, or aligned through the graph services. Settings,
 * session state and view models come from IServiceHelper.GetService inside each call rather than
 * being passed in, so these services must be registered before use. ToViewModel calls RefreshLap
 * with hasLapsSelected set to true, so a new view model takes the delta-computing path unless
 * RefreshLap returns early.
 */
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Services;
using CircuitToolsV3.Implementations.ViewModels;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using CircuitToolsV3.Properties;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using Melmevo.Charts;
using Melmevo.Core;
using Melmevo.DataSource;

namespace CircuitToolsV3.Implementations.Extensions
{
    public static class LapExtensionMethods
    {
        public static ILapViewModel ToViewModel(this ILapModel iLapModel, LapType lapType)
        {
            // The view model comes from the service container and is filled field by field here
            // before the sector data is computed.
            ILapViewModel iLapViewModel = IServiceHelper.GetService<ILapViewModel>();
            iLapViewModel.Key = iLapModel.Key;
            // Ideal, Multi and All laps get a fixed localized name, or an empty string if the
            // resource is null. Any other LapType shows the Lap resource followed by the lap
            // number; with a resource of "Lap" and LapNumber 3 this gives "Lap 3".
            iLapViewModel.DisplayName = lapType switch
            {
                LapType.Ideal => Resources.Ideal ?? "",
                LapType.Multi => Resources.Multi ?? "",
                LapType.All => Resources.All ?? "",
                _ => $"{Resources.Lap} {iLapModel.LapNumber}"
            };
            iLapViewModel.LapNumber = iLapModel.LapNumber;
            iLapViewModel.IsUnfinishedLap = iLapModel.IsUnfinishedLap;

            RefreshLap(iLapViewModel, iLapModel, true);

            return iLapViewModel;
        }

        /// <summary>
        /// Recomputes Duration, Vmax, SectorTimes and SectorDeltas from the model. It relies on the
        /// session's reference lap and the general settings for the sector format and units.
        /// </summary>
        public static void RefreshLap(this ILapViewModel iLapViewModel, ILapModel iLapModel, bool hasLapsSelected)
        {
            // A null view model has nothing to fill. iLapModel is not null-checked, so it must not
            // be null.
            if (iLapViewModel == null)
            {
                return;
            }

            // A lap with no sector-to-sector times leaves the view model exactly as it was.
            if (!iLapModel.SectorTimesSectorToSector.Any())
            {
                return;
            }

            // Item1 of the returned pair is the reference lap model, which may be null when no
            // reference is set.
            ILapModel iLapModelRef = IServiceHelper.GetService<ISessionService>().GetReferenceLapModelAndViewModel().Item1;

            // A reference lap without sector data aborts the whole refresh, rather than computing
            // deltas against nothing.
            if (iLapModelRef != null && !iLapModelRef.SectorTimesSectorToSector.Any())
            {
                return;
            }

            IGeneralSettingsModel iGeneralSettingsModel = IServiceHelper.GetService<IGeneralSettingsModel>();

            bool sectorToSectorMode = iGeneralSettingsModel.SectorTimeFormat == SectorTimeFormat.SectorToSector;

            // When the model's Duration is NaN, the lap time is rebuilt from the sector-to-sector
            // times, e.g. 30.1 + 28.4 + 31.5 = 90.0.
            iLapViewModel.Duration = double.IsNaN(iLapModel.Duration) ? iLapModel.SectorTimesSectorToSector.Sum() : iLapModel.Duration;
            // The maximum velocity is scaled by the km/h-to-mph constant only when miles are
            // selected, and otherwise by 1. It is then rounded to the configured number of decimal
            // places.
            iLapViewModel.Vmax = Math.Round(iLapModel.MaximumVelocity * (iGeneralSettingsModel.SpeedUnits == SpeedUnit.Miles ? SpeedConstants.KilometresPerHourToMilesPerHour : 1), iGeneralSettingsModel.DecimalPlaces);

            // Reference timings use the same format as the lap's own. With no reference lap the
            // list is empty, so every delta below subtracts 0.
            List<double> referenceSectorTimings = (sectorToSectorMode ? iLapModelRef?.SectorTimesSectorToSector : iLapModelRef?.SectorTimesStartToSector) ?? [];

            List<double> listOfSectorTimings = sectorToSectorMode ? iLapModel.SectorTimesSectorToSector : iLapModel.SectorTimesStartToSector;

            int sectorCount = listOfSectorTimings.Count;

            double[] sectorTimes = new double[sectorCount];
            double[] sectorDeltas = new double[sectorCount];

            // With no reference and no laps selected, times and deltas are both plain copies of
            // the lap's sector timings.
            if (iLapModelRef == null && !hasLapsSelected)
            {
                sectorTimes = listOfSectorTimings.ToArray();
                sectorDeltas = listOfSectorTimings.ToArray();
            }
            else
            {
                for (int i = 0; i < sectorCount; i++)
                {
                    sectorTimes[i] = listOfSectorTimings[i];
                    // A delta is the lap's sector time minus the reference's time at the same
                    // index; e.g. 31.2 against 30.9 gives about 0.3. Zero is subtracted when this
                    // lap is the reference itself, so its deltas equal its times, and for indices
                    // beyond the reference's sector count.
                    sectorDeltas[i] = sectorTimes[i] - (iLapModelRef != null && iLapModel == iLapModelRef ? 0 : i < referenceSectorTimings.Count ? referenceSectorTimings[i] : 0);
                }
            }

            // Fresh collections are assigned rather than clearing the existing ones. Anything
            // still holding the old collection keeps the old values.
            iLapViewModel.SectorTimes = new ObservableCollection<double>();

            foreach (double sectorTime in sectorTimes)
            {
                iLapViewModel.SectorTimes.Add(sectorTime);
            }

            iLapViewModel.SectorDeltas = new ObservableCollection<double>();

            foreach (double sectorDelta in sectorDeltas)
            {
                iLapViewModel.SectorDeltas.Add(sectorDelta);
            }
        }

        /// <summary>
        /// Replaces AlignmentChannel and DeltaChannel with lists of zeros. The default newSize of 0
        /// means one entry per sample, so both line up with SampleModels by index.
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
            // If the localized delta channel name is null or empty, nothing is reset. Otherwise
            // both the regular and the alignment sample sets get the delta channel set to 0 with
            // unit "s".
            string deltaChannelName = LocalizationService.Instance["ChannelName_Delta"];

            if (string.IsNullOrEmpty(deltaChannelName))
            {
                return;
            }

            foreach (ISampleModel iSampleModel in iLapModel.SampleModels)
            {
                iSampleModel.SetCalculatedChannel(iLapModel.Session, deltaChannelName, 0, "s");
            }

            foreach (ISampleModel iSampleModel in iLapModel.AlignmentSampleModels)
            {
                iSampleModel.SetCalculatedChannel(iLapModel.Session, deltaChannelName, 0, "s");
            }
        }

        /// <summary>
        /// Gathers one channel's values across all given laps, in lap order. A sample is kept only
        /// if its sector-number channel value, cast to int, is in sectors; an empty sectors list
        /// keeps every sample. With absoluteValues set, -2.5 becomes 2.5.
        /// </summary>
        public static List<double> FilterSamples(this IEnumerable<ILapModel> iLapModels,
            List<int> sectors, ChannelWrapper channelWrapper, bool absoluteValues)
        {
            string sectorNumberChannel = LocalizationService.Instance["ChannelName_SectorNumber"] ?? string.Empty;

            return iLapModels.SelectMany(l => l.SampleModels
                    .Where(s => !sectors.Any() || sectors.Contains((int)s.GetChannelValue(sectorNumberChannel))))
                 .Select(s =>
                 {
                     double val = s.GetChannelValue(channelWrapper.Channel);
                     return absoluteValues ? Math.Abs(val) : val;
                 }).ToList();
        }

        /// <summary>
        /// Single-lap form of the same filter: sectors are matched by the truncated sector-number
        /// channel, and an empty list means all samples.
        /// </summary>
        public static List<double> FilterSamples(this ILapModel iLapModel,
            List<int> sectors, ChannelWrapper channelWrapper, bool absoluteValues)
        {
            string sectorNumberChannel = LocalizationService.Instance["ChannelName_SectorNumber"] ?? string.Empty;

            return iLapModel.SampleModels
                .Where(s => !sectors.Any() || sectors.Contains((int)s.GetChannelValue(sectorNumberChannel)))
                .Select(s =>
                {
                    double val = s.GetChannelValue(channelWrapper.Channel);
                    return absoluteValues ? Math.Abs(val) : val;
                }).ToList();
        }

        /// <summary>
        /// Returns the elapsed-time channel after UnitConversion.ConvertChannel, shifted so the
        /// first sample reads 0 and rounded to 3 decimals. For example, 125.4004 and 125.4504
        /// become 0 and 0.05. If the session has no such channel, the result is empty.
        /// </summary>
        public static List<double> GetElapsedSamples(this ILapModel iLapModel)
        {
            string elapsedTimeChannelName = LocalizationService.Instance["ChannelName_ElapsedTime"] ?? string.Empty;

            MelmevoChannel melmevoChannel = iLapModel.Session?.GetChannel(elapsedTimeChannelName);

            if (melmevoChannel == null)
            {
                return [];
            }

            List<double> channelSamples =
                UnitConversion.ConvertChannel(iLapModel.SampleModels.Select(s => s.GetChannelValue(elapsedTimeChannelName)).ToList(), melmevoChannel, false).Item2;

            // The first value is captured before the loop because the loop overwrites index 0 with
            // 0.
            double first = channelSamples[0];

            for (int i = 0; i < channelSamples.Count; i++)
            {
                channelSamples[i] = Math.Round(channelSamples[i] - first, 3);
            }

            return channelSamples;
        }

        /// <summary>
        /// Same rebasing as GetElapsedSamples but applied to the distance channel, and without
        /// rounding.
        /// </summary>
        public static List<double> GetDistanceSamples(this ILapModel iLapModel)
        {
            string distanceChannelName = LocalizationService.Instance["ChannelName_Distance"] ?? string.Empty;

            MelmevoChannel melmevoChannel = iLapModel.Session?.GetChannel(distanceChannelName);

            if (melmevoChannel == null)
            {
                return [];
            }

            List<double> channelSamples =
                UnitConversion.ConvertChannel(iLapModel.SampleModels.Select(s => s.GetChannelValue(distanceChannelName)).ToList(), melmevoChannel, false).Item2;

            double first = channelSamples[0];

            for (int i = 0; i < channelSamples.Count; i++)
            {
                channelSamples[i] -= first;
            }

            return channelSamples;
        }

        /// <summary>
        /// Produces this lap's channel values as the graph service would plot them. It uses the
        /// graph's axis data for alignment and forces time mode whenever the session mode is All.
        /// For cumulative channels, the values are rebased so the first point reads 0.
        /// </summary>
        public static List<double> GetAlignedSamples(this ILapModel iLapModel, MelmevoChannel melmevoChannel)
        {
            IGraphViewModel iGraphViewModel = IServiceHelper.GetService<IGraphViewModel>();

            List<double> alignmentChannelSamples = iGraphViewModel.GetAxisData(iLapModel);

            // A lap with no matching view model is treated as not being the reference lap.
            bool isReferenceLap = IServiceHelper.GetService<ISessionService>().GetLapViewModel(iLapModel.Key)?.IsReferenceLap ?? false;

            GraphMode graphMode = IServiceHelper.GetService<IGeneralSettingsModel>().SessionMode == SessionMode.All
                ? GraphMode.Time
                : iGraphViewModel.GraphMode;

            List<DataPoint> graphDataPoints = IServiceHelper.GetService<IGraphService>()
                .GenerateAlignmentDataPoints(iLapModel, melmevoChannel, alignmentChannelSamples, graphMode, isReferenceLap,
                ChannelTypes.Standard).Item2;

            // A null or empty set of generated points yields an empty list, which also keeps the
            // rebasing below from reading index 0 of nothing.
            if (graphDataPoints == null || graphDataPoints.Count == 0)
            {
                return [];
            }

            List<double> filtered = graphDataPoints.Select(dp => dp.Y).ToList();

            // Non-cumulative channels are returned exactly as plotted.
            if (!melmevoChannel.IsCumulativeChannel())
            {
                return filtered;
            }

            //Filtered is the Y value of the DataPoint ie. the Y value of the cumulative channel.

            double first = filtered[0];

            for (int i = 0; i < filtered.Count; i++)
            {
                filtered[i] -= first;
            }

            return filtered;
        }

        /// <summary>
        /// A lap number of -1 marks the pseudo-lap that covers the whole session.
        /// </summary>
        public static bool IsWholeSession(this ILapModel iLapModel) => iLapModel.LapNumber == -1;
    }
}
