/*
 * Keeps the recorded session and lap models in `ISessionsModel` in step with the displayed view
 * models in `ISessionsViewModel`, pairing the two sides by `Key`. Adding a session builds its view
 * model from the model and inserts it in start-time order, and removing one undoes this, resetting
 * the circuit once no sessions remain. The chosen reference lap drives everything downstream:
 * `SetReferenceLap` picks it and marks it, the two delta methods measure laps against it for the
 * lap list and for chart samples, and colour indices are handed out to the selected laps. Many
 * steps run on the UI thread because the view model collections and properties are changed there.
 */
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.ViewModels;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace CircuitToolsV3.Implementations.Services
{
    public partial class SessionService : ServiceBase, Interfaces.Services.ISessionService
    {
        /// <summary>
        /// The four collaborators are set once in the constructor and shared by every method, so
        /// all methods see the same session list, settings and main view model.
        /// </summary>
        private Interfaces.Models.IGeneralSettingsModel _iGeneralSettingsModel;
        private Interfaces.Models.ISessionsModel _iSessionsModel;
        private Interfaces.ViewModels.ISessionsViewModel _iSessionsViewModel;
        private Interfaces.ViewModels.IMainViewModel _iMainViewModel;

        public SessionService(
            Interfaces.Models.IGeneralSettingsModel iGeneralSettingsModel,
            Interfaces.Models.ISessionsModel iSessionsModel,
            Interfaces.ViewModels.ISessionsViewModel iSessionsViewModel,
            Interfaces.ViewModels.IMainViewModel iMainViewModel)
        {
            _iGeneralSettingsModel = iGeneralSettingsModel;
            _iSessionsModel = iSessionsModel;
            _iSessionsViewModel = iSessionsViewModel;
            _iMainViewModel = iMainViewModel;
        }

        /// <summary>
        /// Only the model list changes here. A session needs `AddSessionViewModel` as well before
        /// key lookups from the view side can find it.
        /// </summary>
        public void AddSessionModel(Interfaces.Models.ISessionModel iSessionModel)
        {
            _iSessionsModel.SessionModels.Add(iSessionModel);
        }

        public void RemoveSessionModel(ISessionViewModel iSessionViewModel)
        {
            string key = iSessionViewModel.Key;

            // If the view model is not in the list, nothing else is touched. A second call for the
            // same session therefore does nothing.
            if (!_iSessionsViewModel.SessionViewModels.Remove(iSessionViewModel))
            {
                return;
            }

            ILapViewModel? referenceLapViewModel = _iSessionsViewModel.ReferenceLapViewModel;

            if (referenceLapViewModel != null)
            {
                // The reference is cleared if it belongs to the removed session, whether it is a
                // normal lap, the session's ideal lap or its whole-session lap. Without this the
                // reference would point at a lap that is no longer shown.
                if (iSessionViewModel.LapViewModels.Contains(referenceLapViewModel) ||
                    Equals(iSessionViewModel.IdealLapViewModel, referenceLapViewModel) ||
                    Equals(iSessionViewModel.WholeSessionViewModel, referenceLapViewModel))
                {
                    _iSessionsViewModel.ReferenceLapViewModel = null;
                }
            }

            // The key was read before removal. If no model matches it, only the view model is
            // removed, and summary and circuit state stay as they were.
            Interfaces.Models.ISessionModel? iSessionModel = _iSessionsModel.SessionModels.Find(i => i.Key == key);

            if (iSessionModel == null)
            {
                return;
            }

            _iSessionsModel.SessionModels.Remove(iSessionModel);

            // The remaining count decides what follows. With two or more sessions left nothing
            // else changes, with one left the summary lap is dropped, and with none left the
            // circuit is reset. For example, removing one of three sessions returns here, and
            // removing one of two goes to the next branch.
            if (_iSessionsModel.SessionModels.Count > 1)
            {
                return;
            }

            if (_iSessionsModel.SessionModels.Count == 1)
            {
                // Only the first lap of type `Summary` is removed, because `FirstOrDefault`
                // returns one match.
                ILapViewModel? summaryLapViewModel = _iSessionsViewModel.SummaryLapViewModels.FirstOrDefault(i => i.LaptimingChannelsLapType == LapType.Summary);

                if (summaryLapViewModel != null)
                {
                    _iSessionsViewModel.SummaryLapViewModels.Remove(summaryLapViewModel);
                }

                return;
            }

            _iMainViewModel.CurrentCircuit = null;
            _iMainViewModel.AvailableCircuitLayouts?.Clear();
            _iGeneralSettingsModel.SessionMode = SessionMode.Laps;
        }

        /// <summary>
        /// Clears `IsAligned` on every lap of every loaded session, whether or not it is selected.
        /// </summary>
        public void ResetLapAlignment()
        {
            foreach (Interfaces.Models.ISessionModel iSessionModel in _iSessionsModel.SessionModels)
            {
                foreach (Interfaces.Models.ILapModel iLapModel in iSessionModel.LapModels)
                {
                    iLapModel.IsAligned = false;
                }
            }
        }

        public void UpdateLapDeltasForSessionView()
        {
            // If there is no reference lap, the subtraction below yields null and
            // `GetValueOrDefault` turns every `Delta` into zero.
            ILapViewModel? referenceLapViewModel = GetReferenceLapModelAndViewModel().Item2;

            foreach (ISessionViewModel iSessionViewModel in _iSessionsViewModel.SessionViewModels)
            {
                Interfaces.Models.ISessionModel? iSessionModel = _iSessionsModel.SessionModels.FirstOrDefault(i => i.Key == iSessionViewModel.Key);

                if (iSessionModel == null)
                {
                    continue;
                }

                // This flag is computed before ideal laps are added to the list. It therefore
                // tells `RefreshLap` only whether one of the session's own laps is the reference.
                bool referenceLapViewModelUpdated = iSessionViewModel.LapViewModels.Any(i => i.IsReferenceLap);
                List<ILapViewModel> lapViewModels = iSessionViewModel.LapViewModels.ToList();

                if (iSessionViewModel.IdealLapViewModel != null)
                {
                    lapViewModels.Add(iSessionViewModel.IdealLapViewModel);
                }

                // The combined ideal lap is added only when more than one session is loaded. It is
                // added to every session's list, so it is refreshed once per session.
                if (_iSessionsViewModel.SessionViewModels.Count > 1 && _iSessionsViewModel.IdealLapViewModel != null)
                {
                    lapViewModels.Add(_iSessionsViewModel.IdealLapViewModel);
                }

                // The loop walks a copy taken when the queue is built, so changes to the view
                // model collection during refresh cannot break the enumeration.
                foreach (ILapViewModel currentLapViewModel in new ConcurrentQueue<ILapViewModel>(lapViewModels))
                {
                    // For example, a lap of 92.4 against a reference of 90.1 gets a `Delta` of
                    // 2.3, and the reference lap itself gets 0.
                    currentLapViewModel.Delta = (currentLapViewModel.Duration - referenceLapViewModel?.Duration).GetValueOrDefault();
                    // A lap with no matching model keeps its new `Delta` but is not refreshed, and
                    // neither are its sectors.
                    Interfaces.Models.ILapModel? iLapModel = GetLapModel(currentLapViewModel.Key);

                    if (iLapModel != null)
                    {
                        currentLapViewModel.RefreshLap(iLapModel, referenceLapViewModelUpdated);
                        currentLapViewModel.RefreshSectors();
                    }
                }
            }
        }

        /// <summary>
        /// The delta channel of every lap, the reference lap included, is reset first. In
        /// `GraphMode.Time` the method stops there, so no calculated delta values are written.
        /// </summary>
        public void UpdateLapDeltasForGraphView(Interfaces.Models.ILapModel iReferenceLapModel, List<Interfaces.Models.ILapModel> iLapModels)
        {
            List<Interfaces.Models.ILapModel> lapModels = iLapModels;

            foreach (Interfaces.Models.ILapModel iLapModel in lapModels)
            {
                iLapModel.ResetDeltaChannel();
            }

            if (_iGeneralSettingsModel.GraphMode == GraphMode.Time)
            {
                return;
            }

            // The channel name comes from localization and falls back to an empty string when no
            // entry exists.
            string channelName = LocalizationService.Instance["ChannelName_Delta"] ?? string.Empty;

            foreach (Interfaces.Models.ILapModel iLapModel in lapModels)
            {
                // Interface `==` compares references, so only the very same reference lap object
                // is skipped, and its samples get no calculated delta.
                if (iLapModel == iReferenceLapModel)
                {
                    continue;
                }

                double offsetDelta = 0;

                // Taking the smaller of the two counts keeps both lists in range. `offsetDelta`
                // ends holding the last delta that was written.
                for (int i = 0; i < Math.Min(iLapModel.DeltaChannel.Count, iLapModel.SampleModels.Count); i++)
                {
                    double deltaValue = iLapModel.DeltaChannel[i];
                    iLapModel.SampleModels[i].SetCalculatedChannel(iLapModel.Session, channelName, deltaValue, "s");
                    offsetDelta = deltaValue;
                }

                // Samples past the end of the delta channel are padded with the last delta. For
                // example, with 100 samples and 95 deltas, samples 95 to 99 get the value at index
                // 94. With an empty channel they all get 0.
                for (int i = iLapModel.DeltaChannel.Count; i < iLapModel.SampleModels.Count; i++)
                {
                    iLapModel.SampleModels[i].SetCalculatedChannel(iLapModel.Session, channelName, offsetDelta, "s");
                }

                // The first sample is forced to zero so every delta trace starts at zero, whatever
                // the channel's first value was.
                if (iLapModel.SampleModels.Count > 0)
                {
                    iLapModel.SampleModels[0].SetCalculatedChannel(iLapModel.Session, channelName, 0d, "s");
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread. The lock on the `ILapSummaryViewModel` service instance
        /// serializes this work with any other code that locks the same object.
        /// </summary>
        public void UpdateSessionsSummaryData(Interfaces.ViewModels.ISessionViewModel iSessionViewModel)
        {
            InvokeOnUiThread(() =>
            {
                if (_iSessionsViewModel.SessionViewModels.Count == 0)
                {
                    return;
                }

                lock (IServiceHelper.GetService<ILapSummaryViewModel>())
                {
                    if (iSessionViewModel.IdealLapViewModel != null && _iSessionsViewModel.IdealLapViewModel != null)
                    {
                        // When both ideal laps exist, the session's ideal duration takes the overall
                        // ideal duration, so repeated calls give the same result.
                        iSessionViewModel.IdealLapViewModel.Duration = _iSessionsViewModel.IdealLapViewModel.Duration;
                    }
                    else if (iSessionViewModel.IdealLapViewModel == null && _iSessionsViewModel.IdealLapViewModel != null)
                    {
                        // A session with no ideal lap takes the flattened-sector copy returned by
                        // `FlattenSectorTimes` for the overall ideal lap.
                        iSessionViewModel.IdealLapViewModel = _iSessionsViewModel.IdealLapViewModel.FlattenSectorTimes();
                    }

                    // The whole-session lap is built only while this is the only loaded session.
                    if (_iSessionsViewModel.SessionViewModels.Count == 1)
                    {
                        iSessionViewModel.WholeSessionViewModel = iSessionViewModel.GetWholeSessionLapViewModel();
                    }
                }
            });
        }

        /// <summary>
        /// Each lap view model is built with its own lap type, while the ideal lap is always built
        /// as `LapType.Ideal`. The new session starts out selected.
        /// </summary>
        public ISessionViewModel AddSessionViewModel(Interfaces.Models.ISessionModel iSessionModel)
        {
            ISessionViewModel sessionViewModel = IServiceHelper.GetService<ISessionViewModel>();
            sessionViewModel.DisplayName = iSessionModel.DisplayName;
            sessionViewModel.Key = iSessionModel.Key;
            sessionViewModel.LapViewModels = new(iSessionModel.LapModels.Select(i => i.ToViewModel(i.LaptimingChannelsLapType)).ToList());
            sessionViewModel.IdealLapViewModel = iSessionModel.IdealLapModel?.ToViewModel(LapType.Ideal);
            sessionViewModel.IsSelected = true;

            // Finds the first existing session whose start time compares greater than the new
            // one's, using a case-insensitive invariant string compare. For example, with "09:00"
            // and "11:00" already present, "10:00" gets index 1. With no later session the index
            // is -1 and the session is appended.
            int indexOfExistingViewModel = _iSessionsViewModel.SessionViewModels.Select((i, index) => (i.StartDateTime, index)).ToList().FindIndex(i =>
            {
                int compareResult = string.Compare(sessionViewModel.StartDateTime, i.StartDateTime, StringComparison.InvariantCultureIgnoreCase);
                return compareResult < 0;
            });

            // `Dispatcher.Invoke` blocks until the insert has run, so the returned view model is
            // already in the list.
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (indexOfExistingViewModel != -1)
                {
                    _iSessionsViewModel.SessionViewModels.Insert(indexOfExistingViewModel, sessionViewModel);
                }
                else
                {
                    _iSessionsViewModel.SessionViewModels.Add(sessionViewModel);
                }
            });

            return sessionViewModel;
        }

        /// <summary>
        /// Returns early if no model matches or every lap is a summary lap. `All` is also true for
        /// an empty lap list, so that case returns early too.
        /// </summary>
        public void SelectFastestLap(ISessionViewModel iSessionViewModel)
        {
            Interfaces.Models.ISessionModel? iSessionModel = _iSessionsModel.SessionModels.FirstOrDefault(i => i.Key == iSessionViewModel.Key);

            if (iSessionModel == null || iSessionModel.LapModels.All(i => i.LaptimingChannelsLapType == LapType.Summary))
            {
                return;
            }

            // Only `Normal` laps compete, and on a tie `MinBy` keeps the first. With no normal
            // laps the result is null and no lap gets marked.
            Interfaces.Models.ILapModel? fastestLapModel = iSessionModel.LapModels.Where(i => i.LaptimingChannelsLapType == LapType.Normal).MinBy(i => i.Duration);

            foreach (ILapViewModel lapViewModel in new ConcurrentQueue<ILapViewModel>(iSessionViewModel.LapViewModels))
            {
                if (string.Equals(lapViewModel.Key, fastestLapModel?.Key))
                {
                    // Marks both flags but clears neither flag on other laps, so an earlier
                    // fastest lap stays marked.
                    lapViewModel.IsSelected = lapViewModel.IsFastestLap = true;
                }
            }
        }

        public void SetLapViewModelDurationSectorTimes(ISessionViewModel iSessionViewModel, Interfaces.Models.ISessionModel iSessionModel)
        {
            foreach (ILapViewModel iLapViewModel in new ConcurrentQueue<ILapViewModel>(iSessionViewModel.LapViewModels))
            {
                // Laps are matched by `LapNumber`, not by key. Laps without a match keep their old
                // duration and sector times.
                Interfaces.Models.ILapModel? iLapModel = iSessionModel.LapModels.FirstOrDefault(i => i.LapNumber == iLapViewModel.LapNumber);

                if (iLapModel != null)
                {
                    iLapViewModel.Duration = iLapModel.Duration;
                    iLapViewModel.SectorTimes = new(iLapModel.SectorTimesSectorToSector);
                }
            }
        }

        /// <summary>
        /// An explicit lap always wins. Otherwise, when `ReferenceLapAlwaysFastest` is set, the
        /// fastest normal lap is tried first and ideal laps second. If neither applies, the current
        /// reference is kept.
        /// </summary>
        public void SetReferenceLap(ILapViewModel? referenceLapViewModel = null)
        {
            if (referenceLapViewModel != null)
            {
                _iSessionsViewModel.ReferenceLapViewModel = referenceLapViewModel;
            }
            else if (_iSessionsViewModel.ReferenceLapAlwaysFastest)
            {
                List<ILapViewModel> candidateLaps = GetCandidateLaps(_iSessionsViewModel.SessionViewModels.SelectMany(i => i.LapViewModels));

                if (!TrySetFastestReferenceLap(candidateLaps))
                {
                    List<ILapViewModel> candidateIdealLaps = GetCandidateLaps(_iSessionsViewModel.SessionViewModels.Select(i => i.IdealLapViewModel)
                                .Append(_iSessionsViewModel.IdealLapViewModel).Where(i => i != null).Cast<ILapViewModel>());
                    TrySetFastestReferenceLap(candidateIdealLaps);
                }
            }

            // The laps to flag are every session lap, each session's current lap and the overall
            // ideal lap. `IsReferenceLap` is then set by `Equals`, so it is cleared on all laps
            // except the reference.
            List<ILapViewModel?> lapViewModels = _iSessionsViewModel.SessionViewModels.SelectMany(i => i.LapViewModels).ToList();
            IEnumerable<ILapViewModel?> currentLapForAllSessions = _iSessionsViewModel.SessionViewModels.Where(i => i.GetCurrentLapForSession() != null).Select(i => i.GetCurrentLapForSession());
            lapViewModels.AddRange(currentLapForAllSessions.OfType<ILapViewModel>());

            if (_iSessionsViewModel.IdealLapViewModel != null)
            {
                lapViewModels.Add(_iSessionsViewModel.IdealLapViewModel);
            }

            foreach (ILapViewModel? lapViewModel in lapViewModels)
            {
                lapViewModel!.IsReferenceLap = lapViewModel.Equals(_iSessionsViewModel.ReferenceLapViewModel);
            }

            // The graph's controlling player and the playback position follow the reference lap's
            // key, and only when a reference exists.
            if (_iSessionsViewModel.ReferenceLapViewModel != null)
            {
                IServiceHelper.GetService<IGraphViewModel>().ControllingPlayerKey = _iSessionsViewModel.ReferenceLapViewModel.Key;
                IServiceHelper.Send(PlaybackPositionMessage.Create(_iSessionsViewModel.ReferenceLapViewModel.Key));
            }
        }

        public List<ILapViewModel> AssignColoursToSelectedLaps()
        {
            // Summary laps always count as selected. Selected laps are coloured in order of
            // `LapNumber`, then `Duration`.
            List<ILapViewModel> allLapViewModels = _iSessionsViewModel.SessionViewModels.SelectMany(i => i.LapViewModels).ToList();
            List<ILapViewModel> summaryLapViewModels = _iSessionsViewModel.SummaryLapViewModels.Where(i => i.LaptimingChannelsLapType == LapType.Summary).ToList();
            List<ILapViewModel> selectedLaps = allLapViewModels.Where(i => i.LaptimingChannelsLapType == LapType.Summary || i.IsSelected)
                                                               .OrderBy(i => i.LapNumber).ThenBy(i => i.Duration).ToList();
            List<ILapViewModel> unselectedLaps = allLapViewModels.Except(selectedLaps).ToList();
            List<ILapViewModel> selectedIdealLaps = summaryLapViewModels.Where(i => i.IsSelected).ToList();
            List<ILapViewModel> unselectedIdealLaps = summaryLapViewModels.Except(selectedIdealLaps).ToList();
            string[] palette = GetPalette();

            InvokeOnUiThread(() =>
            {
                foreach (ILapViewModel lapViewModel in unselectedLaps.Concat(unselectedIdealLaps))
                {
                    // Unselected laps from both lists get `ColourIndex` -1.
                    lapViewModel.ColourIndex = -1;
                }
            });

            for (int i = 0; i < selectedLaps.Count; i++)
            {
                // The palette matters here only for its length. For example, with 10 colours, 12
                // selected laps get indices 0 to 9 and then 0 and 1.
                int colour = i % palette.Length;
                // A C# `for` loop shares one variable across iterations, so `i` is copied for the
                // deferred UI-thread lambda. Without the copy, the lambda could read a later value
                // of `i`.
                int index = i;
                InvokeOnUiThread(() =>
                {
                    selectedLaps[index].ColourIndex = colour;
                });
            }

            for (int i = 0; i < selectedIdealLaps.Count; i++)
            {
                int index = i;
                Color colour = index == 0 ? Color.FromRgb(191, 2, 192) : Color.FromRgb(116, 27, 124);

                InvokeOnUiThread(() =>
                {
                    // Selected laps from the summary list take indices starting at 15, so the
                    // first gets 15 and the second gets 16.
                    selectedIdealLaps[index].ColourIndex = 15 + index;
                });
            }

            return selectedLaps.Union(selectedIdealLaps).ToList();
        }

        private string[] GetPalette()
        {
            // The dark theme uses `IConstants.DarkColours`, and every other theme uses
            // `IConstants.Colours`.
            return _iGeneralSettingsModel.Theme == AppTheme.Dark ? IConstants.DarkColours : IConstants.Colours;
        }

        public int GetSessionColourIndex(Interfaces.Models.ISessionModel iSessionModel)
        {
            // A session is matched by `DisplayName`, so sessions sharing a name all get the first
            // match's position. If there is no match, its index in the model list is used, which
            // is -1 when it is absent.
            int colourIndex = GetSessionModelsOrderedByPace().FindIndex(sessionModel => sessionModel.DisplayName == iSessionModel.DisplayName);
            return colourIndex >= 0 ? colourIndex : _iSessionsModel.SessionModels.IndexOf(iSessionModel);
        }

        public List<Interfaces.Models.ISessionModel> GetSessionModelsOrderedByPace()
        {
            List<Interfaces.Models.ISessionModel> iSessionModels = _iSessionsModel.SessionModels;
            List<Interfaces.Models.ISessionModel> sessionModels = new();
            // Sessions with a best lap are listed fastest first, and those returning -1 follow in
            // their original order. For example, best laps of 91.2, -1 and 89.7 give the order
            // 89.7, 91.2, then -1.
            sessionModels.AddRange(iSessionModels.Where(i => i.GetBestLapDuration() != -1).OrderBy(i => i.GetBestLapDuration()));
            sessionModels.AddRange(iSessionModels.Where(i => i.GetBestLapDuration() == -1));
            return sessionModels;
        }
    }
}
