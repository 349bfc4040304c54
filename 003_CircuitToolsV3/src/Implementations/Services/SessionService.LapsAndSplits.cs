/*
 * Pairs lap models from the sessions model with lap view models from the sessions view model,
 * matching them by Key, and returns the chosen sets as two-list tuples. It also sorts lap view
 * models by a named property, resets lap colours and splits, and makes the fastest selected lap
 * the reference lap. Start and finish split points are read from the lap timing section of parsed
 * data and converted to ECEF points. Model lists are filtered by view model keys but keep their
 * own collection order, so the two lists are not aligned index for index.
 */
using System.IO;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using CircuitToolsV3.Properties;
using Melmevo.DataSource;
using static Melmevo.FileRoutines.MelmevoDataFile;
using Melmevo.Maths;
using Melmevo.Utilities;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Resources;
using System.Text.RegularExpressions;
using System.Windows;
using System.Linq;

namespace CircuitToolsV3.Implementations.Services
{
	public partial class SessionService : ServiceBase, ISessionService
	{
		/// <summary>
		/// Helper function to get all selected ideal lap models and lap models.
		/// </summary>
		/// <returns>The selected ideal lap models and their lap view models.</returns>
		public (List<ILapModel>, List<ILapViewModel>) GetAllSelectedIdealLapModelsAndIdealLapViewModels()
        {
            // Takes each session's ideal lap view model, skipping sessions without one and
            // unselected ones.
            List<ILapViewModel> allSelectedIdealLapModelsAndLapViewModels = sessionsViewModel.SessionViewModels
                .Select(sessionViewModel => sessionViewModel.IdealLapViewModel)
                .Where(lapViewModel => lapViewModel is not null && lapViewModel.IsSelected)
                .ToList();
            List<string> keys = allSelectedIdealLapModelsAndLapViewModels.Select(lapViewModel => lapViewModel.Key).ToList();
            // Keeps only ideal lap models whose key belongs to a selected view model, so a model
            // with no matching view model is dropped.
            List<ILapModel> allSelectedIdealLapModelsAndLapModels = sessionsModel
                .SessionModels
                .Select(sessionModel => sessionModel.IdealLapModel)
                .Where(lapModel => lapModel is not null && keys.Contains(lapModel.Key))
                .ToList();

            // Add the ideal lap model, if present
            if (sessionsModel.IdealLapModel is not null && sessionsViewModel.IdealLapViewModel?.IsSelected is true)
            {
                // The overall ideal lap is appended last to both lists, and only when the model
                // exists and its view model is selected; "is true" also covers a null view model.
                allSelectedIdealLapModelsAndLapModels.Add(sessionsModel.IdealLapModel);
                allSelectedIdealLapModelsAndLapViewModels.Add(sessionsViewModel.IdealLapViewModel);
            }

            return (allSelectedIdealLapModelsAndLapModels,
                allSelectedIdealLapModelsAndLapViewModels);
		}

		public (List<ILapModel>, List<ILapViewModel>) GetAllLapModelsAndLapViewModels()
        {
            // Flattens every session's laps with no key matching, so the two lists can differ in
            // length.
            List<ILapViewModel> allLapViewModels = sessionsViewModel.SessionViewModels.SelectMany(sessionViewModel => sessionViewModel.LapViewModels).ToList();
			return (sessionsModel.SessionModels.SelectMany(sessionModel => sessionModel.LapModels).ToList(), allLapViewModels);
		}

        public (List<ILapModel>, List<ILapViewModel>) GetAllLapModelsAndLapViewModelsForSession(string sessionKey)
        {
            // First throws InvalidOperationException when no session has this key, in either
            // collection.
            List<ILapModel> lapModels = sessionsModel.SessionModels.First(sessionModel => sessionModel.Key == sessionKey).LapModels.ToList();
            List<ILapViewModel> lapViewModels = sessionsViewModel.SessionViewModels.First(sessionViewModel => sessionViewModel.Key == sessionKey).LapViewModels.ToList();
            return (lapModels, lapViewModels);
        }

        public (List<ILapModel>, List<ILapViewModel>) GetAllSelectedLapModelsAndLapViewModelsForSession(string sessionKey)
        {
            // Only selected view models are taken, and their keys then filter the models of the
            // same session.
            List<ILapViewModel> lapViewModels = sessionsViewModel.SessionViewModels.First(sessionViewModel => sessionViewModel.Key == sessionKey).LapViewModels.Where(l => l.IsSelected).ToList();
            List<string> keys = lapViewModels.Select(lapViewModel => lapViewModel.Key).ToList();
            List<ILapModel> lapModels = sessionsModel.SessionModels.First(sessionModel => sessionModel.Key == sessionKey).LapModels.Where(lapModel => keys.Contains(lapModel.Key)).ToList();
            return (lapModels, lapViewModels);
        }

        public (List<ILapModel>, List<ILapViewModel>) GetAllLapModelsAndLapViewModelsMatchingKeys(List<string> lapKeys)
        {
            // Only the per-session LapViewModels and LapModels collections are searched, so ideal
            // laps held in separate properties are not matched.
            List<ILapViewModel> lapViewModels = sessionsViewModel.SessionViewModels.SelectMany(sessionViewModel => sessionViewModel.LapViewModels).Where(l => lapKeys.Contains(l.Key)).ToList();
            List<ILapModel> lapModels = sessionsModel.SessionModels.SelectMany(sessionModel => sessionModel.LapModels).Where(lapModel => lapKeys.Contains(lapModel.Key)).ToList();
            return (lapModels, lapViewModels);
        }

        /// <summary>
        /// Removes all lap view models from sessions. Useful if resetting lap colours etc.
        /// </summary>
        public void RemoveAllLapViewModels()
        {
            foreach (ISessionViewModel sessionViewModel in sessionsViewModel.SessionViewModels)
            {
                // The ideal lap and whole-session view models of each session are cleared too, but
                // the overall IdealLapViewModel on sessionsViewModel is left as it is.
                sessionViewModel.LapViewModels.Clear();
                sessionViewModel.IdealLapViewModel = null;
                sessionViewModel.WholeSessionViewModel = null;
            }
        }

		private IEnumerable<ILapViewModel> GetAllLapViewModels()
		{
            // The query is deferred and Append does not modify any collection, so callers see the
            // collections as they are when they enumerate.
            IEnumerable<ILapViewModel> lapViewModels = sessionsViewModel.SessionViewModels.SelectMany(sessionViewModel => sessionViewModel.LapViewModels);
            
            //Add on the Ideal lap view model if it exists
			if (sessionsViewModel.IdealLapViewModel is not null)
			{
                lapViewModels = lapViewModels.Append(sessionsViewModel.IdealLapViewModel);
			}
			return lapViewModels;
		}

		/// <summary>
		/// Resets the lap colours to the default for all the session's view models.
		/// </summary>
		public void ResetLapColours()
		{
			// Covers session laps and the overall ideal lap, but not each session's
			// IdealLapViewModel.
			foreach (ILapViewModel lapViewModel in GetAllLapViewModels())
			{
				lapViewModel.HasCustomColour = false;
			}
		}

		/// <summary>
		/// Sorts the collection of laps by the named property.
		/// </summary>
		/// <param name="laps">Collections of shared models laps</param>
		/// <param name="sortProperty">Name of the property to sort by</param>
		/// <param name="ascending">True to sort in ascending order</param>
		/// <returns>IEnumerable Laps sorted with sortering</returns>
		public IEnumerable<ILapViewModel> SortLaps(IEnumerable<ILapViewModel> laps, string sortProperty, bool ascending = true)
		{
            // An array is reused as is, and any other sequence is copied once so it is not
            // enumerated again; a null input returns an empty list.
            ILapViewModel[] lapsArray = laps is ILapViewModel[] lapsArray2 ? lapsArray2 : laps?.ToArray();
            if (lapsArray == null)
            {
                return new List<ILapViewModel>();
            }

            if (string.IsNullOrWhiteSpace(sortProperty))
			{
				// A blank or whitespace property falls back to sorting by lap number.
				sortProperty = "LapNumber";
			}

            IEnumerable<ILapViewModel> sortedLaps;

            // Any property that is not one of these names and not a sector property returns an
            // empty list rather than the unsorted laps.
            switch (sortProperty)
			{
                case "LapNumber":
                    sortedLaps = OrderLapsByKey(lapsArray, l => l.LapNumber, ascending);
                    break;
                case "Duration":
                    sortedLaps = OrderLapsByKey(lapsArray, l => l.Duration, ascending);
                    break;
                case "Delta":
                    sortedLaps = OrderLapsByKey(lapsArray, l => l.Delta, ascending);
                    break;
                case "Vmax":
                    sortedLaps = OrderLapsByKey(lapsArray, l => l.Vmax, ascending);
                    break;
                default:
					// Only the exact form "SectorTimes[n]" with a digit index, for example
					// "SectorTimes[2]", reaches the sector sort.
					if (IsSectorTimeProperty(sortProperty))
					{
						sortedLaps = OrderLapsBySector(lapsArray, sortProperty, ascending);
					}
					else
					{
						sortedLaps = new List<ILapViewModel>();
					}
                    break;
			}

            return sortedLaps;
        }

        /// <summary>
        /// Sort laps using the key selector for the lap view model.
        /// </summary>
        /// <typeparam name="TKey">Key to sort by</typeparam>
		private static IEnumerable<ILapViewModel> OrderLapsByKey<TKey>(IEnumerable<ILapViewModel> laps, Func<ILapViewModel, TKey> keySelector, bool ascending)
            where TKey : IComparable<TKey>
        {
            // OrderBy and OrderByDescending are stable and lazy, so laps with equal keys keep
            // their input order.
            return ascending ? laps.OrderBy(keySelector) : laps.OrderByDescending(keySelector);
        }
		private static IEnumerable<ILapViewModel> OrderLapsBySector(IEnumerable<ILapViewModel> laps, string sectorProperty, bool ascending)
		{			
			// A negative result means the index could not be read, which gives an empty list.
			int sectorIndex = ParseSectorIndex(sectorProperty);
			if (sectorIndex < 0)
			{
				return new List<ILapViewModel>();
			}

			// Descending order is built by reversing the ascending order, so in descending order
			// the missing sectors, ranked as double.MaxValue, come first, and laps with equal
			// times appear in reverse input order.
			var sortedLaps = laps.OrderBy(l => GetSectorTime(l, sectorIndex));
            if (!ascending)
			{
				return sortedLaps.Reverse();
			}
            return sortedLaps;
		}

		private static double GetSectorTime(ILapViewModel lap, int arrayIndex)
		{

			if (lap?.SectorTimes is not null && lap.SectorTimes.Count > arrayIndex)
			{
				double sectorTime = lap.SectorTimes[arrayIndex];
				// Example: with SectorTimes {31.2, 0}, index 0 gives 31.2, index 1 gives MaxValue
				// because the time is zero, and index 2 gives MaxValue because Count is not
				// greater than 2. A NaN time fails the "<= 0" test and is returned unchanged.
				if (!(sectorTime <= 0))
				{
					return sectorTime;
				}
			}

			// Return MaxValue when sector is missing or zero. This means missing sectors/zero get put to the bottom, when sorted in ascending order of duration
			return double.MaxValue;
		}

		private static bool IsSectorTimeProperty(string property)
        {
			// The pattern is anchored at both ends, so "SectorTimes[1]x" or "SectorTimes[-1]" is
			// rejected.
			return Regex.IsMatch(property, @"^SectorTimes\[\d+\]$");
		}

		private static int ParseSectorIndex(string sectorProperty)
		{
            // This pattern is not anchored, but callers reach it only after IsSectorTimeProperty
            // has matched the whole string.
            Match match = Regex.Match(sectorProperty, @"SectorTimes\[(\d+)\]");
            if (!match.Success)
            {
                RLLogger.GetLogger().LogMessage("Sort property in unexpected format " + sectorProperty);
                return -1;
            }

            // The capture holds digits only, so TryParse fails only on overflow, for example on an
            // index longer than int allows.
            if (!int.TryParse(match.Groups[1].Value, out int sectorIndex) || sectorIndex < 0)
            {
                RLLogger.GetLogger().LogMessage("SectorTimes index failed to parse " + sectorProperty);
                return -2;
            }

            return sectorIndex;
		}

		private static (SplitPoint?, SplitPoint?) ReadSplitPoints(ParsedData parsedData)
		{
			// Uses the first extra section whose StartOfLine equals the lap timing marker; a null
			// ExtraSections also gives (null, null).
			Melmevo.FileRoutines.MelmevoDataFile.File.Section? lapTimingSection = parsedData.Details.ExtraSections?.FirstOrDefault(s => s.StartOfLine == Melmevo.Common.Definitions.Lap_Timing);
			if (lapTimingSection is null || lapTimingSection.Lines.Count == 0)
			{
				return (null, null);
			}

			return ParseLapTimingSplits(lapTimingSection.Lines);
		}

		private static (SplitPoint?, SplitPoint?) ParseLapTimingSplits(List<string> lapTimingSection)
		{
			SplitPoint? startFinish = null;
			SplitPoint? finish = null;
			foreach (var line in lapTimingSection)
			{
				// When several lines end with a start marker, the last one wins, and the same
				// holds for finish lines.
				if (line.EndsWith(Internal.StartFinish) || line.EndsWith(Internal.StartFinish2) || line.EndsWith(Internal.Start))
				{
					startFinish = SplitPoint.Parse(line);
				}
				else if (line.EndsWith(Internal.Finish))
				{
					finish = SplitPoint.Parse(line);
				}
			}
			if (startFinish is not null)
			{
                // Each point found is converted to an ECEF split point, and a missing one stays
                // null in the returned tuple.
                startFinish = ToEcefSplitPoint(startFinish);
            }
            if (finish is not null)
			{
				finish = ToEcefSplitPoint(finish);
			}
			return (startFinish, finish);
		}


		private void SetSplits(Collection<SplitPoint> splitPoints)
		{
            // ToList copies the points into a new list, so later changes to the Collection do not
            // reach the model.
            sessionsModel.Splits = splitPoints.ToList();
		}

        /// <summary>
        /// Resets the splits to the original splits of the current circuit.
        /// </summary>
        public void ResetSplits()
        {
            // With no current circuit the splits become an empty list; copying keeps later edits
            // out of OriginalSplits.
            sessionsModel.Splits = sessionsModel.CurrentCircuit?.OriginalSplits.ToList() ?? new List<SplitPoint>();
        }

		internal static List<ILapViewModel> GetSelectedLapViewModels(IEnumerable<ILapViewModel> lapViewModels)
		{
			return lapViewModels.Where(lapViewModel => lapViewModel.IsSelected).ToList();
		}

		/// <summary>
		/// Sets the fastest of the selected laps as the reference lap.
		/// </summary>
		/// <returns>True if a reference lap was set.</returns>
		private bool SetReferenceLap2(List<ILapViewModel> selectedLapViewModels)
		{
			// With nothing selected, the current reference lap is left unchanged and false is
			// returned.
			if (selectedLapViewModels.Count == 0)
			{
				return false;
			}

			// View models with no resolved model are skipped, and the rest are ordered by the
			// model's Duration, shortest first.
			List<ILapModel> orderedLapModels = selectedLapViewModels
				.Select(ResolveLapModel)
				.Where(lapModel => lapModel is not null)
				.OrderBy(lapModel => lapModel.Duration)
				.ToList();
			if (orderedLapModels.Count == 0)
			{
				return false;
			}

			string fastestLapKey = orderedLapModels.First()?.Key;
			// The reference lap is set to the selected view model whose key matches the fastest
			// model.
			sessionsViewModel.ReferenceLapViewModel = selectedLapViewModels.FirstOrDefault(lapViewModel => lapViewModel.Key == fastestLapKey);
			return true;
		}

		private ILapModel ResolveLapModel(ILapViewModel lapViewModel)
		{
			return GetLapModel(lapViewModel.Key);
		}

		/// <summary>
		/// Creates an ECEF split point with the longitudes inverted.
		/// </summary>
		internal static SplitPoint ToEcefSplitPoint(SplitPoint splitPoint)
		{
			// Start is mapped to StartFinish before the ECEF point is built.
			SplitType splitType = MapSplitType(splitPoint);
			// Both longitudes are negated and the latitudes are kept, so a longitude of 120.5
			// minutes becomes -120.5.
			return SplitPoint.GetEcefSplitPoint(
				splitPoint.LatitudeMinutes,
				(LongitudeMinutes)((double)splitPoint.LongitudeMinutes * -1d),
				splitPoint.LatitudeMinutesMinus10,
				(LongitudeMinutes)((double)splitPoint.LongitudeMinutesMinus10 * -1d),
				splitPoint.GateWidth,
				splitType,
				splitPoint.Name);
		}

		internal static SplitType MapSplitType(SplitPoint splitPoint)
		{
			SplitType splitType = splitPoint.Type;
			// Every type other than StartFinish, Start and Finish becomes Split.
			if (splitType == SplitType.StartFinish || splitType == SplitType.Start)
			{
				return SplitType.StartFinish;
			}
			if (splitType == SplitType.Finish)
			{
				return SplitType.Finish;
			}
			return SplitType.Split;
		}
    }
}
