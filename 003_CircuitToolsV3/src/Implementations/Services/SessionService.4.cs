/*
 * Tracks the playback position and gathers laps for the session views, working on two parallel
 * trees: session and lap models in sessionsModel, and their view models in sessionsViewModel,
 * linked by matching Key strings. SetSectorNumber maps a sample index to a current lap in
 * whole-session mode, or to a current sector on the reference lap in other modes. The Get methods
 * return lap models and view models as paired lists, filtered by selection, session or key.
 * SortLaps orders view models by a named column. The static helpers read driver, vehicle, weather,
 * notes and start/finish split points from the extra sections of a parsed logged file.
 */
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using CircuitToolsV3.Properties;
using CircuitToolsV3.Utilities;
using Melmevo.DataSource;
using Melmevo.MapsLibrary;
using Melmevo.Utilities;
using Melmevo.Utilities.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using Melmevo.FileRoutines;

namespace CircuitToolsV3.Implementations.Services
{
    public partial class SessionService : ServiceBase, ISessionService
    {
        /// <inheritdoc />
        public void SetSectorNumber(int sampleIndex)
        {
            // The channel is looked up by its localised name, so this key must resolve to the same
            // text the sample channels were named with; a null lookup falls back to an empty name.
            string sectorNumberLocalised = LocalizationService.Instance["ChannelName_SectorNumber"] ?? String.Empty;
            ILapModel lapModel;
            // In whole-session mode the sector-number channel is read as a lap number and drives
            // lap highlighting, and there is no current sector, hence -1.
            if (generalSettingsModel.SessionMode == SessionMode.All)
            {
                sessionsViewModel.CurrentSector = -1;
                
                // Only the first session is used, so this branch expects at least one loaded
                // session.
                var sessionModel = sessionsModel.SessionModels[0].WholeSessionModel;
                var sessionViewModel = sessionsViewModel.SessionViewModels[0];
                // An index outside the samples gives lap 0; otherwise the channel value is
                // truncated by the cast, so 3.0 becomes lap 3.
                var lap = sampleIndex < 0 || sampleIndex >= sessionModel.SampleModels.Count
                    ? 0
                    : (int)sessionModel.SampleModels[sampleIndex].GetChannelValue(sectorNumberLocalised);

                // Highlights are rewritten only when the lap changes, not on every sample, and
                // exactly one lap number stays highlighted.
                if (sessionsViewModel.CurrentLap != lap)
                {
                    foreach (ILapViewModel lapViewModel in sessionViewModel.LapViewModels)
                    {
                        lapViewModel.IsHighlighted = lapViewModel.LapNumber == lap;
                    }

                    sessionsViewModel.CurrentLap = lap;
                }
            }
            else
            {
                // Without a reference lap the current sector keeps its previous value.
                if (sessionsViewModel.ReferenceLapViewModel == null)
                {
                    return;
                }

                // Item2 of the returned pair is the lap model whose key matches the reference lap
                // view model.
                lapModel = GetSessionModelAndLapModelMatchingKey(sessionsViewModel.ReferenceLapViewModel.Key).Item2;
                if (lapModel == null)
                {
                    return;
                }
                // Only set Current Sector if a Reference Lap is (or have been, like when other laps are deselected) selected and a valid LapModel was found.

                int clampedIndex = Math.Clamp(sampleIndex, 0, lapModel.SampleModels.Count - 1);

                // The clamped index keeps a position past the lap's end on its last sample: index
                // 500 on a 300-sample lap reads sample 299, and -5 reads sample 0.
                double sector = lapModel.SampleModels[clampedIndex].GetChannelValue(sectorNumberLocalised);

                // A sample with no sector value counts as sector 1.
                if (double.IsNaN(sector))
                    sector = 1;

                // Convert.ToInt32 rounds rather than truncates, so 2.6 becomes sector 3.
                sessionsViewModel.CurrentSector = Convert.ToInt32(sector);
            }
        }

        public (List<ILapModel>, List<ILapViewModel>) GetAllSelectedLapModelsAndLapViewModels()
        {
            // Pairs are matched through keys, so the models come back in model order, which need
            // not match the view model order.
            var lapViewModels = sessionsViewModel.SessionViewModels.SelectMany(x => x.LapViewModels).Where(x => x.IsSelected).ToList();
            var keys = lapViewModels.Select(x => x.Key).ToList();
            var lapModels = sessionsModel.SessionModels.SelectMany(x => x.LapModels).Where(x => keys.Contains(x.Key))
                .ToList();

            return (lapModels, lapViewModels);
        }

        public (List<ILapModel>, List<ILapViewModel>) GetAllSelectedIdealLapModelsAndIdealLapViewModels()
        {
            // OfType drops sessions whose ideal lap is null before IsSelected is read.
            var lapViewModels = sessionsViewModel.SessionViewModels.Select(x => x.IdealLapViewModel).OfType<ILapViewModel>()
                    .Where(x => x.IsSelected).ToList();
            var keys = lapViewModels.Select(x => x.Key).ToList();
            var lapModels = sessionsModel.SessionModels.Select(x => x.IdealLapModel).OfType<ILapModel>()
                .Where(x => keys.Contains(x.Key)).ToList();

            // The session-wide ideal lap sits outside the per-session lists and is added last when
            // its view model is selected.
            if ((sessionsModel.IdealLapModel != null) &&
                (sessionsViewModel.IdealLapViewModel is { IsSelected: true }))
            {
                lapModels.Add(sessionsModel.IdealLapModel);
                
                lapViewModels.Add(sessionsViewModel.IdealLapViewModel);
            }

            return (lapModels, lapViewModels);
        }

        public (List<ILapModel>, List<ILapViewModel>) GetAllLapModelsAndLapViewModels()
        {
            var lapViewModels = sessionsViewModel.SessionViewModels.SelectMany(x => x.LapViewModels).ToList();
            var lapModels = sessionsModel.SessionModels.SelectMany(x => x.LapModels).ToList();

            return (lapModels, lapViewModels);
        }

        /// <inheritdoc />
        public (List<ILapModel>, List<ILapViewModel>) GetAllLapModelsAndLapViewModelsForSession(string sessionKey)
        {
            // First throws if no session has this key, in either tree.
            var lapModels = sessionsModel.SessionModels.First(x => x.Key == sessionKey).LapModels.ToList();
            var lapViewModels = sessionsViewModel.SessionViewModels.First(x => x.Key == sessionKey).LapViewModels.ToList();

            return (lapModels, lapViewModels);
        }

        /// <inheritdoc />
        public (List<ILapModel>, List<ILapViewModel>) GetAllSelectedLapModelsAndLapViewModelsForSession(string sessionKey)
        {
            var lapViewModels = sessionsViewModel.SessionViewModels.First(x => x.Key == sessionKey).LapViewModels
                .Where(x => x.IsSelected).ToList();
            var keys = lapViewModels.Select(x => x.Key).ToList();
            var lapModels = sessionsModel.SessionModels.First(x => x.Key == sessionKey).LapModels
                .Where(x => keys.Contains(x.Key)).ToList();

            return (lapModels, lapViewModels);
        }

        /// <inheritdoc />
        public (List<ILapModel>, List<ILapViewModel>)
            GetAllLapModelsAndLapViewModelsMatchingKeys(List<string> lapKeys)
        {
            // A key that matches nothing is skipped, so the two lists can differ in length.
            var lapViewModels = sessionsViewModel.SessionViewModels.SelectMany(x => x.LapViewModels).Where(x => lapKeys.Contains(x.Key)).ToList();
            var lapModels = sessionsModel.SessionModels.SelectMany(x => x.LapModels).Where(x => lapKeys.Contains(x.Key)).ToList();

            return (lapModels, lapViewModels);
        }

        /// <inheritdoc />
        public void RemoveAllLapViewModels()
        {
            // The lap models stay in sessionsModel; only the view side is emptied here.
            foreach (ISessionViewModel sessionViewModel in sessionsViewModel.SessionViewModels)
            {
                sessionViewModel.LapViewModels.Clear();
                sessionViewModel.IdealLapViewModel = null;
                sessionViewModel.WholeSessionViewModel = null;
            }
        }

        private IEnumerable<ILapViewModel> GetAllLapViewModels()
        {
            var lapViewModels = sessionsViewModel.SessionViewModels.SelectMany(x => x.LapViewModels);
            // Append is lazy, so the session-wide ideal lap is read when the sequence is
            // enumerated, not when this method returns.
            if (sessionsViewModel.IdealLapViewModel != null)
            {
                lapViewModels = lapViewModels.Append(sessionsViewModel.IdealLapViewModel);
            }

            return lapViewModels;
        }

        /// <inheritdoc />
        public void ResetLapColours()
        {
            // Clearing HasCustomColour covers every lap view model, including the session-wide
            // ideal lap.
            foreach (ILapViewModel lapViewModel in GetAllLapViewModels())
            {
                lapViewModel.HasCustomColour = false;
            }
        }

        /// <inheritdoc />
        public IEnumerable<ILapViewModel> SortLaps(IEnumerable<ILapViewModel> laps, string sortProperty, bool ascending = true)
        {
            // A null input and an unrecognised sort property both return an empty list rather than
            // the laps unsorted.
            if (laps == null)
            {
                return new List<ILapViewModel>();
            }

            // The input is materialised once so a lazy source is not enumerated again by the sort.
            var lapsArray = laps as ILapViewModel[] ?? laps.ToArray();

            // A blank property sorts by lap number.
            if (string.IsNullOrWhiteSpace(sortProperty))
            {
                sortProperty = "LapNumber";
            }

            return sortProperty switch
            {
                "LapNumber" => SortLaps(lapsArray, lap => lap.LapNumber, ascending),
                "Duration" => SortLaps(lapsArray, lap => lap.LapTime, ascending),
                "Delta" => SortLaps(lapsArray, lap => lap.GainOrLoss, ascending),
                "Vmax" => SortLaps(lapsArray, lap => lap.TopSpeed, ascending),
                _ when IsSectorProperty(sortProperty) => SortLapsBySector(lapsArray, sortProperty, ascending),
                _ => new List<ILapViewModel>()
            };
        }

        private static IEnumerable<ILapViewModel> SortLaps<T>(IEnumerable<ILapViewModel> laps,
            Func<ILapViewModel, T> keySelector, bool ascending) where T : IComparable<T>
        {
            // OrderBy and OrderByDescending are stable, so laps with equal keys keep their input
            // order.
            return ascending ? laps.OrderBy(keySelector) : laps.OrderByDescending(keySelector);
        }

        /// <summary>
        /// A negative index from GetSectorIndex, whether -1 or -2, gives an empty result.
        /// </summary>
        private static IEnumerable<ILapViewModel> SortLapsBySector(IEnumerable<ILapViewModel> laps, string sectorProperty, bool ascending)
        {
            int sectorIndex = GetSectorIndex(sectorProperty);
            if (sectorIndex < 0)
            {
                return new List<ILapViewModel>();
            }

            // Descending is the reverse of the ascending order, so laps without a valid time,
            // which sort last ascending, come first descending, and ties are reversed. With times
            // 30.2, 0 and 29.8, ascending gives 29.8, 30.2 and then the zero lap.
            var sortedLaps = laps.OrderBy(lap => GetSectorTime(lap, sectorIndex));
            return ascending ? sortedLaps : sortedLaps.Reverse();
        }

        private static double GetSectorTime(ILapViewModel lap, int arrayIndex)
        {
            // Missing laps, missing sector lists and indices past the end sort as if slowest.
            if (lap?.SectorTimes == null || lap.SectorTimes.Count <= arrayIndex)
            {
                return double.MaxValue;
            }

            var sectorTime = lap.SectorTimes[arrayIndex];
            // Zero or negative times count as no time.
            return sectorTime <= 0 ? double.MaxValue : sectorTime;
        }

        private static bool IsSectorProperty(string property)
        {
            // The pattern is anchored at both ends, so "SectorTimes[1]x" is not a sector property.
            return Regex.IsMatch(property, @"^SectorTimes\[\d+\]$");
        }

        private static int GetSectorIndex(string sectorProperty)
        {
            // This pattern is unanchored, but callers pass only strings that already matched the
            // anchored one.
            var match = Regex.Match(sectorProperty, @"SectorTimes\[(\d+)\]");
            if (!match.Success)
            {
                RLLogger.GetLogger().LogMessage("Sort property in unexpected format " + sectorProperty);
                return -1;
            }

            // TryParse fails on a number too large for int, such as "SectorTimes[99999999999]",
            // which gives -2.
            if (!int.TryParse(match.Groups[1].Value, out var index) || index < 0)
            {
                RLLogger.GetLogger().LogMessage("SectorTimes index failed to parse " + sectorProperty);
                return -2;
            }

            return index;
        }

        private static (string Driver, string Vehicle, string Weather, string Notes) GetLapInformationFromParsedData(MelmevoDataFile.ParsedData parsedData)
        {
            // Only the first section with this exact title is read; a missing section or one with
            // no lines gives four empty strings.
            var section = parsedData.Details.ExtraSections?.FirstOrDefault(x => x.Title == "Lap Information");
            if (section == null || section.Lines.Count == 0)
            {
                return (string.Empty, string.Empty, string.Empty, string.Empty);
            }

            var driver = string.Empty;
            var vehicle = string.Empty;
            var weather = string.Empty;
            var notes = string.Empty;

            foreach (var line in section.Lines)
            {
                // Prefixes include the trailing space and ignore case, and each slice length
                // equals its prefix length, so "Driver  A. Name " yields "A. Name". A line that is
                // just "driver", with no space, is ignored.
                if (line.StartsWith("driver ", StringComparison.InvariantCultureIgnoreCase))
                {
                    driver = line[7..].Trim();
                }
                else if (line.StartsWith("vehicle ", StringComparison.InvariantCultureIgnoreCase))
                {
                    vehicle = line[8..].Trim();
                }
                else if (line.StartsWith("weather ", StringComparison.InvariantCultureIgnoreCase))
                {
                    weather = line[8..].Trim();
                }
                else if (line.StartsWith("notes ", StringComparison.InvariantCultureIgnoreCase))
                {
                    notes = line[6..].Trim();
                }
            }

            // When a key appears on several lines, the last one wins.
            return (driver, vehicle, weather, notes);
        }

        private static (SplitPoint? Start, SplitPoint? Finish) GetSplitPoints(MelmevoDataFile.ParsedData parsedData)
        {
            // A missing or empty section gives neither split point.
            var section = parsedData.Details.ExtraSections?.FirstOrDefault(x => x.Title == "Lap Timing Data");
            if (section == null || section.Lines.Count == 0)
            {
                return (null, null);
            }

            return GetSplitPointsFromLapTimingSection(section.Lines);
        }

        private static (SplitPoint?, SplitPoint?) GetSplitPointsFromLapTimingSection(List<string> lapTimingSection)
        {
            SplitPoint? start = null;
            SplitPoint? finish = null;

            foreach (var line in lapTimingSection)
            {
                // The branches are tested in order, so a line ending with a start suffix is taken
                // as the start even if it also ends with the finish suffix.
                if (line.EndsWith(Internal.StartFinish)
                    || line.EndsWith(Internal.StartFinish2)
                    || line.EndsWith(Internal.Start))
                {
                    // Later matching lines overwrite earlier ones, so the last start and last
                    // finish line are kept.
                    start = SplitPoint.Parse(line);
                }
                else if (line.EndsWith(Internal.Finish))
                {
                    finish = SplitPoint.Parse(line);
                }
            }

            // Each parsed point is passed through WrapLongitude before it is returned.
            if (start != null)
            {
                start = WrapLongitude(start);
            }

            if (finish != null)
            {
                finish = WrapLongitude(finish);
            }

            return (start, finish);
        }

        private void SetSplits(System.Collections.ObjectModel.Collection<SplitPoint> splitPoints)
        {
            // ToList copies the points, so later changes to the passed collection do not reach
            // sessionsModel.Splits.
            sessionsModel.Splits = splitPoints.ToList();
        }
    }
}
