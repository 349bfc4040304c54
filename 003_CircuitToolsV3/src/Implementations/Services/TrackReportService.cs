/*
 * Builds and maintains the track report view model for one recorded session: header text, summary
 * figures, corner cards, a lap list and a racing line coloured by a chosen channel.
 * ShowTrackReport is the entry point. It resolves the best lap, seeds circuit notes when the
 * circuit has no corners, fills the view model in a fixed order, and only then sends the message
 * that opens the window. The public Refresh, Recompute and OnSelectedLapChanged methods are later
 * called on the same view model as settings, lap choice or loaded sessions change, and either
 * redraw the racing line or rebuild the report for another session. Sessions and laps are found
 * through IServiceHelper and matched across sessions by their string Key, and
 * CommitCornersToSession writes edited corner cards back into the session's circuit notes.
 */
using System.IO;
namespace CircuitToolsV3.Implementations.Services
{
    using CircuitToolsV3.Implementations.Classes;
    using CircuitToolsV3.Implementations.Enums;
    using CircuitToolsV3.Implementations.Extensions;
    using CircuitToolsV3.Implementations.Messages;
    using CircuitToolsV3.Interfaces.Classes;
    using CircuitToolsV3.Interfaces.Models;
    using CircuitToolsV3.Interfaces.Services;
    using CircuitToolsV3.Interfaces.ViewModels;
    using CircuitToolsV3.Properties;
    using Melmevo.Core;
    using Melmevo.DataSource;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Windows;

    /// <summary>
    /// Service for managing the track report.
    /// Encapsulates all track report-related business logic including session switching, lap selection, and data recomputation.
    /// </summary>
    internal class TrackReportService : ITrackReportService
    {
        /// <summary>
        /// The localized longitudinal acceleration channel name, pre-computed once.
        /// </summary>
        private static readonly string LongitudinalAccelerationChannel =
            LocalizationService.Instance["ChannelName_LongitudinalAcceleration"] ?? string.Empty;

        /// <summary>
        /// The localized combined-acceleration channel display name, pre-computed once via
        /// <see cref="LocalizationService.Instance"/>.
        /// </summary>
        private static readonly string CombinedAccelerationChannel =
            LocalizationService.Instance["ChannelName_CombinedAcceleration"] ?? string.Empty;

        /// <summary>
        /// Matches the creation date written into the first line of a data file, as day/month/year.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex VboCreationDateRegex = new System.Text.RegularExpressions.Regex(
            @"\b(\d{1,2})/(\d{1,2})/(\d{4})\b",
            System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Window, in seconds, over which acceleration samples are averaged when deriving
        /// the peak braking / cornering G.
        /// </summary>
        private const double SustainedAccWindow = 0.3;

        /// <summary>
        /// Populates the <see cref="ITrackReportViewModel"/> for the specified session and shows the track report window.
        /// </summary>
        /// <param name="iSessionModel">The session to display.</param>
        /// <param name="preselectLap">Optionally preselect a lap (for example, when invoked from a model lap channel).</param>
        public void ShowTrackReport(ISessionModel iSessionModel, ILapViewModel? preselectLap = null)
        {
            // The sessions model is resolved from the service container on every call, so the
            // report always reads the sessions loaded at that moment.
            var iSessionsModel = IServiceHelper.GetService<ISessionsModel>();
            // This is the fastest finished lap, or the whole session when no lap qualifies; it
            // feeds the seeded notes, the best-lap card, the descriptor and the ideal-lap delta.
            var bestLap = GetBestLap(iSessionModel);

            // No corner definitions: derive circuit notes from the recording. Must run before the
            // view model is built so that the corner cards pick them up.
            if (iSessionsModel.CurrentCircuit?.Corners is not { Count: > 0 })
            {
                SeedCircuitNotesFromRecording(iSessionModel, bestLap, iSessionsModel);
            }

            // Values already on the view model, such as LastSelectedChannelName and SelectedLap,
            // are read further down so an earlier choice is kept when it is still available; the
            // header and summary fields below are overwritten.
            var iTrackReportViewModel = IServiceHelper.GetService<ITrackReportViewModel>();

            // Session header (filename, driver, vehicle, weather, notes, date).
            iTrackReportViewModel.CurrentSession = iSessionModel;
            iTrackReportViewModel.TrackName = iSessionsModel.CurrentCircuit?.Name ?? string.Empty;
            iTrackReportViewModel.FileName = Path.GetFileNameWithoutExtension(iSessionModel.DisplayName);
            iTrackReportViewModel.WindowTitle = LocalizationService.Instance["SummaryTitle"] + " - " +
                                                iTrackReportViewModel.FileName;
            iTrackReportViewModel.Driver = iSessionModel.Driver;
            iTrackReportViewModel.Vehicle = iSessionModel.Vehicle;
            iTrackReportViewModel.Weather = FormatWeatherForReport(iSessionModel.Weather);
            iTrackReportViewModel.Notes = iSessionModel.Notes;
            // The date is taken from the first line of the file named by the session Key, not from
            // file timestamps, and is empty when no date is found there.
            iTrackReportViewModel.Date = GetSessionDate(iSessionModel);

            // Summary card values.
            iTrackReportViewModel.BestLapText = FormatDurationLabel(bestLap.Duration);
            // For example, best lap number 3 in a session with four finished laps gives the
            // localized form of "lap 3 of 4".
            iTrackReportViewModel.BestLapDescriptor = BuildBestLapDescriptor(iSessionModel, bestLap);
            // An ideal lap with zero or negative duration is treated as absent, so both its text
            // and the delta stay empty.
            var idealLap = iSessionModel.IdealLapModel is { Duration: > 0 } i ? i : null;
            iTrackReportViewModel.IdealLapText = idealLap is null ? string.Empty : FormatDurationLabel(idealLap.Duration);
            iTrackReportViewModel.IdealLapDelta = this.BuildIdealLapDelta(bestLap, idealLap);
            // Only finished laps with a positive duration are counted, the same filter GetBestLap
            // and BuildBestLapDescriptor use, so the count and the descriptor agree.
            iTrackReportViewModel.LapCountText = iSessionModel.LapModels.Count(l => !l.IsUnfinishedLap && l.Duration > 0).ToString(CultureInfo.InvariantCulture);
            // The whole-session duration is shown as hours, minutes and seconds; for example 3725
            // seconds reads 01:02:05.
            iTrackReportViewModel.SessionDurationText = FormatSessionDuration(iSessionModel.WholeSessionModel.Duration);
            // A user-defined layout takes precedence over the circuit's stored outline, and an
            // empty user layout counts as none.
            iTrackReportViewModel.TrackOutline = iSessionsModel.UserDefinedCircuitLayoutSamples is { Count: > 0 } ? iSessionsModel.UserDefinedCircuitLayoutSamples : iSessionsModel.CurrentCircuit?.OutlineSamples;
            // This runs after SeedCircuitNotesFromRecording so seeded notes appear as cards, and
            // before UpdateSessionPerformanceValues, which names the nearest of these corners for
            // each peak.
            iTrackReportViewModel.Corners = BuildCorners(iSessionsModel.CurrentCircuit?.Corners, iSessionModel.CircuitNotes); 
                                                         
            // The first value that is not null wins: the file's own start/finish, then the one
            // held on the sessions model, then the circuit's first original split.
            iTrackReportViewModel.StartFinish = iSessionModel.FileStartFinish ?? iSessionsModel.StartFinish
                                                ?? iSessionsModel.CurrentCircuit?.OriginalSplits.FirstOrDefault();

            // This must follow the Corners assignment above, because the location readouts are
            // looked up against vm.Corners.
            this.UpdateSessionPerformanceValues(iTrackReportViewModel, iSessionModel);
            // Sets AvailableLaps and SelectedLap, which the racing line below depends on;
            // preselectLap wins over any earlier selection.
            PopulateAvailableLaps(iTrackReportViewModel, iSessionModel, preselectLap);

            // Racing line / channels.
            var previousChannelName = iTrackReportViewModel.LastSelectedChannelName;
            // A fresh collection is filled with the channels available now and turned into the
            // sectioned library tree that the channel picker shows.
            var sourceChannels = new ObservableCollection<ChannelWrapper>();
            ChannelExtensions.SetAvailableChannels(sourceChannels);
            iTrackReportViewModel.ChannelsRoot = ChannelExtensions.SetSectionedChannelList(sourceChannels, false);

            // Preselect the channel the user was last viewing, falling back to the default channel for a
            // fresh launch or when that channel isn't available in the new session's file.
            iTrackReportViewModel.SelectedChannelModel = FindChannelByName(iTrackReportViewModel.ChannelsRoot, previousChannelName)
                                                         ?? FindDefaultChannel(iTrackReportViewModel.ChannelsRoot);
            // This runs after both SelectedLap and SelectedChannelModel are set, because it draws
            // the resolved lap and colours it by that channel.
            this.RecomputeRacingLine(iTrackReportViewModel);

            // The message is sent last, so the window opens on a fully populated view model.
            IServiceHelper.Send(RequestShowTrackReportMessage.Create());
        }

        /// <summary>
        /// Refreshes the summary values on an open report after a setting that affects display formatting changes.
        /// </summary>
        public void RefreshAfterSettingsChanged(ITrackReportViewModel iTrackReportViewModel)
        {
            // There is nothing to refresh until a report has been shown for some session.
            if (iTrackReportViewModel.CurrentSession is not { } iSessionModel)
            {
                return;
            }

            // Only settings-dependent output is redone: peaks are reformatted and racing-line
            // values reconverted and resmoothed, while corners, laps and header fields are left as
            // they were.
            this.UpdateSessionPerformanceValues(iTrackReportViewModel, iSessionModel);
            this.RecomputeRacingLine(iTrackReportViewModel);
        }

        /// <summary>
        /// Reformats the top speed, highest braking G and highest cornering G readouts, and their locations,
        /// to the current unit/precision settings.
        /// </summary>
        private void UpdateSessionPerformanceValues(ITrackReportViewModel vm, ISessionModel iSessionModel)
        {
            var settings = IServiceHelper.GetService<IGeneralSettingsModel>();
            // Speeds are held in km/h, so only mph needs a multiplier; any other setting keeps
            // km/h with a factor of 1.
            var (speedMultiplier, speedUnits) = settings.SpeedUnits is SpeedUnit.MilesPerHour
                ? (SpeedConstants.KilometresPerHourToMilesPerHour, Resources.Speed_Mph)
                : (1.0, Resources.Speed_Kmh);

            // Acceleration is held in G; the default arm keeps G with a factor of 1 for any other
            // setting.
            var (accelerationMultiplier, accelerationUnits) = settings.AccelerationUnits switch
            {
                AccelerationUnit.MetresPerSecondSquared => (AccelerationConstants.GToMetresPerSecondSquared, Resources.Acceleration_M),
                AccelerationUnit.FeetPerSecondSquared => (AccelerationConstants.GToFeetPerSecondSquared, Resources.Acceleration_F),
                _ => (1.0, Resources.Acceleration_G),
            };

            // The standard numeric format is built from the setting, so DecimalPlaces 2 gives F2
            // and 1.234 reads 1.23.
            var format = $"F{settings.DecimalPlaces}";
            // Peaks are recomputed from the samples on every call; nothing is cached between
            // refreshes.
            var peaks = ComputeSessionPeaks(iSessionModel);

            vm.TopSpeedText = (peaks.PeakSpeed * speedMultiplier).ToString(format, CultureInfo.CurrentCulture) + " " + speedUnits;
            // Braking G is negative in the data, but this readout shows its magnitude; for example
            // -1.234 G at two places reads 1.23 followed by the acceleration unit label.
            vm.HighestBrakingGText = (Math.Abs(peaks.PeakBrakingG) * accelerationMultiplier).ToString(format, CultureInfo.CurrentCulture) + " " + accelerationUnits;
            vm.HighestCorneringGText = (Math.Abs(peaks.PeakCorneringG) * accelerationMultiplier).ToString(format, CultureInfo.CurrentCulture) + " " + accelerationUnits;

            // Each location is the name of the corner nearest the sample where the peak was found,
            // or empty when there are no corners or no peak.
            vm.TopSpeedLocation = FindNearestCornerName(vm.Corners, peaks.PeakSpeedLat, peaks.PeakSpeedLon);
            // With signed set, the sign of the raw value is kept, so the braking row reads like
            // "T3 · -1.23" followed by the unit, while the cornering row below shows the magnitude
            // only.
            vm.MaxBrakingLocation = FormatLocationWithValue(
                FindNearestCornerName(vm.Corners, peaks.PeakBrakingLat, peaks.PeakBrakingLon),
                Math.Abs(peaks.PeakBrakingG) * accelerationMultiplier,
                format,
                accelerationUnits,
                signed: true,
                rawValue: peaks.PeakBrakingG);
            vm.MaxLateralLocation = FormatLocationWithValue(
                FindNearestCornerName(vm.Corners, peaks.PeakCorneringLat, peaks.PeakCorneringLon),
                Math.Abs(peaks.PeakCorneringG) * accelerationMultiplier,
                format,
                accelerationUnits,
                signed: false,
                rawValue: peaks.PeakCorneringG);
        }

        /// <summary>
        /// Recomputes the values of the currently picked racing-line channel over the
        /// <see cref="ITrackReportViewModel.SelectedLap">selected lap</see>, together with the
        /// Min/Max colour-scale labels in units.
        /// </summary>
        /// <param name="iTrackReportViewModel"> The track report.<br /></param>
        /// <remarks>
        /// Kept apart from <see cref="RecomputeRacingLine">the racing-line geometry recompute</see>,
        /// which only needs lat/lon.
        /// </remarks>
        public void RecomputeRacingLineValues(ITrackReportViewModel iTrackReportViewModel)
        {
            // Without a session or a channel there is nothing to colour, so the values and both
            // scale labels are cleared together rather than left over from an earlier lap.
            if (iTrackReportViewModel.CurrentSession is null
                || iTrackReportViewModel.SelectedChannelModel is null)
            {
                iTrackReportViewModel.RacingLineValues = [];
                iTrackReportViewModel.RacingLineMinText = string.Empty;
                iTrackReportViewModel.RacingLineMaxText = string.Empty;
                return;
            }

            // The lap is resolved the same way as in RecomputeRacingLine, so the values come from
            // the same lap as the drawn line.
            var (values, units) = ExtractChannelValues(
                this.GetResolvedLap(
                    iTrackReportViewModel.CurrentSession,
                    iTrackReportViewModel.SelectedLap),
                iTrackReportViewModel.SelectedChannelModel,
                iTrackReportViewModel.UseAbsoluteValues);
                        
            // The values are assigned even when empty, so a lap with no samples clears any earlier
            // colouring.
            iTrackReportViewModel.RacingLineValues = values;

            if (values.Count > 0)
            {
                var decimalPlaces = IServiceHelper.GetService<IGeneralSettingsModel>().DecimalPlaces;
                var format = $"F{decimalPlaces}";
                // A blank unit adds no suffix, so the label reads like 187.40 with no trailing
                // space.
                var unitsSuffix = string.IsNullOrWhiteSpace(units) ? string.Empty : " " + units;

                // Min and max are taken after conversion, smoothing and the absolute option, so
                // the labels match the colours drawn; this ToString overload formats with the
                // current culture.
                iTrackReportViewModel.RacingLineMinText = values.Min().ToString(format) + unitsSuffix;
                iTrackReportViewModel.RacingLineMaxText = values.Max().ToString(format) + unitsSuffix;
            }

            else
            {
                iTrackReportViewModel.RacingLineMinText = string.Empty;
                iTrackReportViewModel.RacingLineMaxText = string.Empty;
            }
        }

        /// <summary>
        /// Recomputes both the racing line geometry and the values along it.
        /// </summary>
        /// <param name="iTrackReportViewModel">The track report view model.</param>
        public void RecomputeRacingLine(ITrackReportViewModel iTrackReportViewModel)
        {
            // Without a session the line is cleared, and RecomputeRacingLineValues is still called
            // so its own null check clears the values and labels.
            if (iTrackReportViewModel.CurrentSession is null)
            {
                iTrackReportViewModel.RacingLine = [];
                this.RecomputeRacingLineValues(iTrackReportViewModel);
                return;
            }

            // Geometry and values both start from the lap GetResolvedLap returns, which may belong
            // to another loaded session or fall back to the best lap.
            var lap = this.GetResolvedLap(iTrackReportViewModel.CurrentSession, iTrackReportViewModel.SelectedLap);
            iTrackReportViewModel.RacingLine = BuildRacingLine(lap);
            this.RecomputeRacingLineValues(iTrackReportViewModel);
        }

        /// <summary>
        /// Refreshes the available laps for the current session, if it is still loaded, and recomputes the racing line.
        /// </summary>
        /// <param name="iTrackReportViewModel">The track report view model.</param>
        public void RefreshAvailableLaps(ITrackReportViewModel iTrackReportViewModel)
        {
            if (iTrackReportViewModel.CurrentSession is not { } currentSession)
            {
                return;
            }

            // The session may have been unloaded while the report stayed open; in that case the
            // report is left as it is and nothing is recomputed.
            if (IServiceHelper.GetService<ISessionsModel>().SessionModels.All(s => s.Key != currentSession.Key))
            {
                return;
            }

            // With no preselection, the previous selection wins when it is still offered, then the
            // best lap.
            PopulateAvailableLaps(iTrackReportViewModel, currentSession, null);
            this.RecomputeRacingLine(iTrackReportViewModel);
        }

        /// <summary>
        /// Reacts to a session being unloaded while the report is open: switches to another loaded
        /// session when the one in view was closed, otherwise refreshes the lap list.
        /// </summary>
        /// <param name="iTrackReportViewModel">The open track report view model.</param>
        /// <remarks>
        /// Distinct from <see cref="RefreshAvailableLaps(ITrackReportViewModel)"/>, which returns without
        /// doing anything once the session is no longer loaded - leaving the report rendering a
        /// session that has just been closed.
        /// </remarks>
        public void RefreshAfterSessionClosed(ITrackReportViewModel iTrackReportViewModel)
        {
            var loadedSessions = IServiceHelper.GetService<ISessionsModel>().SessionModels;

            // The choice depends only on the loaded list, the current session and the selected lap
            // key, which are passed in explicitly.
            var (sessionToShow, inView) = DecideSessionAfterClose(
                loadedSessions,
                iTrackReportViewModel.CurrentSession,
                iTrackReportViewModel.SelectedLap?.Key);

            // Another session is to be shown, and ShowTrackReport rebuilds every field of the
            // report for it.
            if (sessionToShow is not null)
            {
                this.ShowTrackReport(sessionToShow);
                return;
            }

            // inView means the current session is still loaded; when it is false here, no sessions
            // are loaded at all and the report is left unchanged.
            if (inView)
            {
                this.RefreshAvailableLaps(iTrackReportViewModel);
            }
        }

        /// <summary>
        /// Decides which session the report should move to after sessions are removed elsewhere.
        /// </summary>
        internal static (ISessionModel? SessionToShow, bool InView) DecideSessionAfterClose(
            IReadOnlyList<ISessionModel> loadedSessions,
            ISessionModel? currentSession,
            string? selectedLapKey)
        {
            // With no sessions loaded there is nothing to switch to and nothing to refresh.
            if (loadedSessions.Count == 0)
            {
                return (null, false);
            }

            // Still loaded: nothing to switch to. The caller refreshes the lap list.
            if (currentSession is not null && loadedSessions.Any(s => s.Key == currentSession.Key))
            {
                return (null, true);
            }

            // The user's lap choice is kept across the switch when its key belongs to a loaded
            // session. For example, if the report showed a lap owned by session B when its own
            // session closed, B is shown; otherwise the first loaded session is.
            var previouslySelected = FindSessionForKey(loadedSessions, selectedLapKey);
            return (previouslySelected ?? loadedSessions[0], false);
        }

        /// <summary>
        /// Handles a change from the in-report lap combo.
        /// </summary>
        /// <remarks>
        /// Picking a lap that belongs to a different loaded session loads that session's report rather
        /// than fabricating <em>that</em> lap's channel data into the current session's model, which
        /// would silently feed another session's numbers into every calculation made upon it.
        /// </remarks>
        /// <param name="iTrackReportViewModel">The track report view model.</param>
        public void OnSelectedLapChanged(ITrackReportViewModel iTrackReportViewModel)
        {
            // All four conditions must hold: a non-empty lap key, a loaded session owning it, a
            // current session, and an owner that differs; the two session keys are compared
            // ignoring case here.
            if (iTrackReportViewModel.SelectedLap is { Key: { Length: > 0 } key }
                && FindSessionForKey(key) is { } owningSession
                && iTrackReportViewModel.CurrentSession is { } currentSession
                && !string.Equals(owningSession.Key, currentSession.Key, StringComparison.OrdinalIgnoreCase))
            {
                // The selected lap is passed as preselectLap, so the rebuilt report keeps it
                // selected instead of falling back to the new session's best lap.
                this.ShowTrackReport(owningSession, iTrackReportViewModel.SelectedLap);
                return;
            }

            // For a lap in the current session, or a key no session owns, only the racing line is
            // redrawn; GetResolvedLap falls back to the best lap for an unknown key.
            this.RecomputeRacingLine(iTrackReportViewModel);
        }

        /// <summary>
        /// Finds the loaded session that owns the lap whose <see cref="ILapViewModel.Key">key</see>
        /// is <paramref name="key"/>.
        /// </summary>
        private static ISessionModel? FindSessionForKey(string? key)
        {
            return FindSessionForKey(IServiceHelper.GetService<ISessionsModel>().SessionModels, key);
        }

        /// <summary>
        /// Finds the session whose whole-session model, or one of whose laps, has the given key.
        /// </summary>
        internal static ISessionModel? FindSessionForKey(IReadOnlyList<ISessionModel> sessions, string? key)
        {
            // A null or empty key matches nothing. Otherwise the first session wins whose
            // whole-session key or any lap key is equal, compared ordinally.
            return string.IsNullOrEmpty(key)
                ? null
                : sessions.FirstOrDefault(s => s.WholeSessionModel?.Key == key || s.LapModels.Any(l => l.Key == key));
        }

        /// <summary>
        /// Recomputes the <see cref="ITrackReportViewModel.AvailableLaps">available laps</see> collection and the
        /// <see cref="ITrackReportViewModel.SelectedLap">selected lap</see>. The selection prefers the preselected lap,
        /// then the previous selection, then the session's best lap.
        /// </summary>
        /// <param name="vm">The <see cref="ITrackReportViewModel"/>.</param>
        /// <param name="iSessionModel">The session model to use.</param>
        /// <param name="preselectLap">Optionally preselect a lap.</param>
        private static void PopulateAvailableLaps(ITrackReportViewModel vm, ISessionModel iSessionModel, ILapViewModel? preselectLap)
        {
            // Laps come from the global analysis selection rather than from iSessionModel alone,
            // so the list can hold laps of other loaded sessions.
            var selectedLaps = GetAnalysisLaps();
            vm.AvailableLaps = selectedLaps;

            var bestLap = GetBestLap(iSessionModel);

            // Each FindLapByKey returns null for an empty or missing key, letting the chain fall
            // through; the final FirstOrDefault leaves SelectedLap null only when the list is
            // empty.
            vm.SelectedLap = FindLapByKey(preselectLap?.Key, selectedLaps)       
                             ?? FindLapByKey(vm.SelectedLap?.Key, selectedLaps)  
                             ?? FindLapByKey(bestLap.Key, selectedLaps)          
                             ?? selectedLaps.FirstOrDefault();
        }

        /// <summary>
        /// The laps offered in the report: each session's whole-session entry when
        /// <see cref="IGeneralSettingsModel.SessionMode"/> is <see cref="SessionMode.All"/>,
        /// otherwise the laps selected for analysis.
        /// </summary>
        private static List<ILapViewModel> GetAnalysisLaps()
        {
            // In All mode each loaded session is offered as one entry, its whole-session view
            // model, and entries that are null are dropped.
            if (IServiceHelper.GetService<IGeneralSettingsModel>().SessionMode == SessionMode.All)
            {
                return IServiceHelper.GetService<ISessionsViewModel>().SessionViewModels
                    .Select(s => (ILapViewModel)s.WholeSessionViewModel)
                    .Where(v => v is not null)
                    .ToList();
            }

            // Otherwise the second item of the pair returned by the session service supplies the
            // selected lap view models.
            return IServiceHelper.GetService<ISessionService>().GetAllSelectedLapModelsAndLapViewModels().Item2;
        }

        /// <summary>
        /// Resolves the <see cref="ILapModel"/> backing <paramref name="selectedLap"/>, across all
        /// loaded sessions. Falls back to the session's best lap when the selection is absent or unknown.
        /// </summary>
        private ILapModel GetResolvedLap(ISessionModel currentSession, ILapViewModel? selectedLap)
        {
            // Every loaded session is searched, whole-session models before laps, so a key shared
            // by a whole session and a lap resolves to the whole session.
            if (selectedLap is { Key: { Length: > 0 } key })
            {
                var sessions = IServiceHelper.GetService<ISessionsModel>().SessionModels;
                var lap = sessions
                    .Select(s => s.WholeSessionModel)
                    .Concat(sessions.SelectMany(s => s.LapModels))
                    .FirstOrDefault(l => l.Key == key);

                if (lap is not null)
                {
                    return lap;
                }
            }

            // For an empty key or no match, the current session's best lap is returned rather than
            // null.
            return GetBestLap(currentSession);
        }

        /// <summary>
        /// The <see cref="ILapModel"/> backing <paramref name="selectedLap"/> on
        /// <paramref name="iSessionModel"/>. Falls back to the best lap when the selection hasn't been resolved yet.
        /// </summary>
        internal static ILapModel GetSelectedLapModel(ISessionModel iSessionModel, ILapViewModel? selectedLap)
        {
            // Unlike GetResolvedLap, only this session's laps are searched and its whole-session
            // model is not, so a whole-session or foreign key falls back to the best lap.
            if (selectedLap is { Key: { Length: > 0 } key })
            {
                if (iSessionModel.LapModels.FirstOrDefault(l => l.Key == key) is { } lab)
                {
                    return lab;
                }
            }

            return GetBestLap(iSessionModel);
        }

        /// <summary>
        /// The session's best lap: the fastest finished lap with a positive duration, falling back
        /// to the whole-session model when there is none.
        /// </summary>
        private static ILapModel GetBestLap(ISessionModel iSessionModel)
            => iSessionModel.LapModels
                   .Where(l => !l.IsUnfinishedLap && l.Duration > 0)
                   .OrderBy(l => l.Duration)
                   .FirstOrDefault() 
               ?? iSessionModel.WholeSessionModel;

        /// <summary>
        /// The library channel the track will be coloured by first: the GPS speed channel, falling back
        /// to the first channel available.
        /// </summary>
        private static LibraryChannelModel? FindDefaultChannel(LibraryItemModel channelsRoot)
        {
            // Only channels one level inside a section are considered; channels placed directly
            // under the root are not.
            var channels = channelsRoot.Children.OfType<LibrarySectionModel>()
                                       .SelectMany(s => s.Children.OfType<LibraryChannelModel>())
                                       .ToList();

            // The first channel whose standard channel is GPS speed wins. Without one, the first
            // channel of the first section is used, and the result is null only when the tree
            // holds no channels.
            return channels.FirstOrDefault(c => c.Channel.Channel.StandardChannel == VBoxChannel.GPSSpeed) ?? channels.FirstOrDefault();
        }

        /// <summary>
        /// Finds the library channel model whose <see cref="LibraryChannelModel.ChannelName"/> matches <paramref name="channelName"/> exactly,
        /// searching every section of the library tree.
        /// </summary>
        private static LibraryChannelModel? FindChannelByName(LibraryItemModel channelsRoot, string channelName)
        {
            // An empty remembered name, as on a first launch, finds nothing and lets the caller
            // fall back to the default channel.
            if (string.IsNullOrEmpty(channelName))
            {
                return null;
            }

            // Names are compared ordinally and case-sensitively, so a name that differs only in
            // case is not taken as the same channel.
            return channelsRoot.Children.OfType<LibrarySectionModel>()
                               .SelectMany(s => s.Children.OfType<LibraryChannelModel>())
                               .FirstOrDefault(c => string.Equals(c.ChannelName, channelName, StringComparison.Ordinal));
        }

        /// <summary>
        /// Extracts the values of a channel over a single lap, converted to display units, smoothed when it is an
        /// acceleration channel and optionally made absolute, together with the units.
        /// </summary>
        private static (List<double> values, string units) ExtractChannelValues(
            ILapModel lapModel,
            LibraryChannelModel channelModel,
            bool useAbsoluteValues)
        {
            // A lap without samples yields no values and no unit, which clears the colour scale in
            // RecomputeRacingLineValues.
            var samples = lapModel.SampleModels;
            if (samples.Count == 0)
            {
                return ([], string.Empty);
            }

            var raw = new List<double>(samples.Count);
            var melmevoChannel = channelModel.Channel.Channel;

            // One raw value is read per sample in index order, the same order BuildRacingLine
            // reads samples for the points.
            for (var i = 0; i < samples.Count; i++)
            {
                raw.Add(samples[i].GetChannelValue(melmevoChannel));
            }

            // The maths transform is applied only to maths channels that are not internal ones.
            var applyTransform = channelModel.IsMathsChannel && !channelModel.IsInternalMathsChannel;
            (var unitChannel, var values) = UnitConversion.ConvertChannel(raw, melmevoChannel, applyTransform);

            // Smooth acceleration channels using the acceleration smoothing setting.
            values = ApplyAccelerationSmoothing(values, melmevoChannel, (int)IServiceHelper.GetService<IGeneralSettingsModel>().AccelerationSmoothing);

            // Absolute values are taken after smoothing, so smoothing works on the signed data and
            // only its result loses the sign.
            if (useAbsoluteValues)
            {
                values = values.Select(Math.Abs).ToList();
            }

            // A null unit channel yields an empty unit string.
            return (values, unitChannel?.Units ?? string.Empty);
        }

        /// <summary>
        /// Applies the <see cref="IGeneralSettingsModel.AccelerationSmoothing">acceleration smoothing setting</see>
        /// to <paramref name="values"/> when <paramref name="melmevoChannel"/> is an acceleration channel;
        /// other channels are returned untouched.
        /// </summary>
        internal static List<double> ApplyAccelerationSmoothing(
            List<double> values,
            MelmevoChannel melmevoChannel,
            int accelerationSmoothing)
        {
            // Non-acceleration channels get back the same list instance, not a copy.
            if (!melmevoChannel.IsAccelerationChannel())
            {
                return values;
            }

            // The integer setting is passed straight to WindowSmooth as its window parameter.
            return Maths.WindowSmooth(values, accelerationSmoothing);
        }

        /// <summary>
        /// Computes the session's top speed, peak braking G and peak combined G, with the position of each.
        /// Acceleration is smoothed over a <see cref="SustainedAccWindow"/> window per lap before the peak is
        /// taken; the session-level peaks are the extremes across all laps.
        /// </summary>
        private static SessionPeaks ComputeSessionPeaks(ISessionModel iSessionModel)
        {
            // Peaks start at zero, so top speed and cornering only count values above zero and
            // braking only values below it. A session with no such sample keeps zero and
            // coordinates 0,0, which FindNearestCornerName treats as no peak.
            var peakSpeed = 0.0;
            var peakSpeedLat = 0.0;
            var peakSpeedLon = 0.0;

            var peakBrakingG = 0.0;
            var peakBrakingLat = 0.0;
            var peakBrakingLon = 0.0;

            var peakCorneringG = 0.0;
            var peakCorneringLat = 0.0;
            var peakCorneringLon = 0.0;

            // The window in samples comes from the 0.3 s span: the truncated product has its
            // lowest bit set to make it odd, with 3 as the minimum. For example 10 Hz gives 3, 20
            // Hz gives 6 and then 7, and 100 Hz gives 31.
            var windowSamples = Math.Max(3, (int)(SustainedAccWindow * iSessionModel.SampleRate) | 1);

            // Only the lap models are scanned, not the whole-session model; each lap's peak is
            // compared with the best so far, so the reported position comes from the lap holding
            // the session extreme.
            foreach (var lap in iSessionModel.LapModels)
            {
                if (lap.SampleModels.Count == 0)
                {
                    continue;
                }

                // The lap's MaximumVelocity picks the lap, and the position is then found
                // separately by scanning its GPS speed samples.
                if (lap.MaximumVelocity > peakSpeed)
                {
                    peakSpeed = lap.MaximumVelocity;
                    var fastestIndex = FindMaxVelocityIndex(lap);
                    if (fastestIndex >= 0)
                    {
                        peakSpeedLat = lap.SampleModels[fastestIndex].GetChannelValue(VBoxChannel.Latitude);
                        peakSpeedLon = lap.SampleModels[fastestIndex].GetChannelValue(VBoxChannel.Longitude);
                    }
                }

                // Peak braking is the most negative smoothed longitudinal acceleration.
                var lonValues = lap.SampleModels.GetChannelValues(LongitudinalAccelerationChannel);
                // Channel values are looked up by the localized channel name resolved once when
                // the type was initialized.
                if (lonValues.Count > 0)
                {
                    // The minimum is taken over the smoothed series, so a spike shorter than the
                    // window does not set the peak on its own; the index picks the sample whose
                    // position is reported.
                    var (minValue, minIndex) = FindMinIndex(Maths.WindowSmooth(lonValues, windowSamples));
                    // The comparison is strict, so an earlier lap keeps the peak on a tie.
                    if (minValue < peakBrakingG)
                    {
                        peakBrakingG = minValue;
                        peakBrakingLat = lap.SampleModels[minIndex].GetChannelValue(VBoxChannel.Latitude);
                        peakBrakingLon = lap.SampleModels[minIndex].GetChannelValue(VBoxChannel.Longitude);
                    }
                }

                // Combined acceleration is reported as an unsigned magnitude; take the most
                // positive smoothed sample.
                var combinedValues = lap.SampleModels.GetChannelValues(CombinedAccelerationChannel);
                if (combinedValues.Count > 0)
                {
                    // Cornering uses the same smoothing window as braking; the largest smoothed
                    // combined value and its sample give the cornering peak and its position.
                    var (maxValue, maxIndex) = FindMaxIndex(Maths.WindowSmooth(combinedValues, windowSamples));
                    if (maxValue > peakCorneringG)
                    {
                        peakCorneringG = maxValue;
                        peakCorneringLat = lap.SampleModels[maxIndex].GetChannelValue(VBoxChannel.Latitude);
                        peakCorneringLon = lap.SampleModels[maxIndex].GetChannelValue(VBoxChannel.Longitude);
                    }
                }
            }

            return new SessionPeaks(
                PeakSpeed: peakSpeed,
                PeakSpeedLat: peakSpeedLat,
                PeakSpeedLon: peakSpeedLon,
                PeakBrakingG: peakBrakingG,
                PeakBrakingLat: peakBrakingLat,
                PeakBrakingLon: peakBrakingLon,
                PeakCorneringG: peakCorneringG,
                PeakCorneringLat: peakCorneringLat,
                PeakCorneringLon: peakCorneringLon);
        }

        /// <summary>
        /// An immutable carrier for the three peaks with their latitude and longitude, read from
        /// the samples' own channels; a peak left at zero keeps coordinates 0,0.
        /// </summary>
        private record SessionPeaks(
            double PeakSpeed, double PeakSpeedLat, double PeakSpeedLon,
            double PeakBrakingG, double PeakBrakingLat, double PeakBrakingLon,
            double PeakCorneringG, double PeakCorneringLat, double PeakCorneringLon);

        /// <summary>
        /// Index of the sample with the highest ground speed, where this lap's top speed location is reported from.
        /// </summary>
        /// <returns>The index of the sample with the maximum ground speed, or <c>-1</c> when the lap has none.</returns>
        private static int FindMaxVelocityIndex(ILapModel lap)
        {
            // The strict comparison keeps the first sample on a tie; an empty lap never enters the
            // loop and returns -1.
            var maxValue = double.MinValue;
            var maxIndex = -1;

            for (var i = 0; i < lap.SampleModels.Count; i++)
            {
                var speed = lap.SampleModels[i].GetChannelValue(VBoxChannel.GPSSpeed);
                if (speed > maxValue)
                {
                    maxValue = speed;
                    maxIndex = i;
                }
            }

            return maxIndex;
        }

        /// <summary>
        /// Returns the smallest value and its first index. On an empty list it returns
        /// double.MaxValue with index 0, so callers check Count first.
        /// </summary>
        private static (double value, int index) FindMinIndex(IList<double> values)
        {
            var minValue = double.MaxValue;
            var minIndex = 0;
            for (var i = 0; i < values.Count; i++)
            {
                if (values[i] < minValue)
                {
                    minValue = values[i];
                    minIndex = i;
                }
            }

            return (minValue, minIndex);
        }

        /// <summary>
        /// Returns the largest value and its first index. An empty list gives double.MinValue with
        /// index 0, so callers check Count first.
        /// </summary>
        private static (double value, int index) FindMaxIndex(IList<double> values)
        {
            var maxValue = double.MinValue;
            var maxIndex = 0;
            for (var i = 0; i < values.Count; i++)
            {
                if (values[i] > maxValue)
                {
                    maxValue = values[i];
                    maxIndex = i;
                }
            }

            return (maxValue, maxIndex);
        }

        /// <summary>
        /// Raw GPS coordinates of every sample in the lap, without unit conversion.
        /// </summary>
        private static List<TrackMapPoint> BuildRacingLine(ILapModel lapModel)
        {
            // An empty lap draws no line.
            if (lapModel.SampleModels.Count == 0)
            {
                return [];
            }

            var result = new List<TrackMapPoint>(lapModel.SampleModels.Count);
            for (var i = 0; i < lapModel.SampleModels.Count; i++)
            {
                // Points are added in sample order, matching the order ExtractChannelValues reads
                // samples in.
                result.Add(new TrackMapPoint
                {
                    Latitude = lapModel.SampleModels[i].GetChannelValue(VBoxChannel.Latitude),
                    Longitude = lapModel.SampleModels[i].GetChannelValue(VBoxChannel.Longitude),
                });
            }

            return result;
        }

        /// <summary>
        /// Resolves the Corners tab's display list: every named corner definition is a card carrying the
        /// note stored against its name, or an empty note. Without corner definitions, each circuit note
        /// with a sample index becomes a card, ordered by sample index.
        /// </summary>
        /// <param name="corners">The circuit's corner definitions.</param>
        /// <param name="circuitNotes">The session's circuit notes.</param>
        /// <returns>The corner cards to display, or an empty list when there are no corners and no notes.</returns>
        private static List<TrackReportCorner> BuildCorners(List<CornerDefinition>? corners, List<CircuitNote>? circuitNotes)
        {
            // Corner definitions take precedence: when present, cards come only from them, and
            // notes merely supply text and label positions.
            if (corners is { Count: > 0 })
            {
                // Notes that match no corner name are ignored.
                var notesById = circuitNotes?
                    .Where(n => !string.IsNullOrEmpty(n.Id))
                    .GroupBy(n => n.Id!, StringComparer.Ordinal)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal)
                    ?? new Dictionary<string, CircuitNote>(StringComparer.Ordinal);

                // Corners with a blank name are dropped before numbering, so the numbers stay
                // consecutive. SampleIndex is not set here, so CommitCornersToSession later
                // matches these cards by name.
                var result = corners
                    .Where(c => !string.IsNullOrWhiteSpace(c.Name))
                    .Select(c =>
                    {
                        // A corner without a matching note still gets a card, with empty text and
                        // no label position.
                        notesById.TryGetValue(c.Name, out var note);
                        return new TrackReportCorner
                        {
                            Name = c.Name, 
                            EntryLatMinutes = c.EntryLatMinutes, 
                            EntryLonMinutes = c.EntryLonMinutes, 
                            Note = note?.Text ?? string.Empty, 
                            LabelLat = note?.LabelLat,  
                            LabelLon = note?.LabelLon   
                        };
                    })
                    .ToList();

                NumberCorners(result);
                return result;
            }

            // No corners for this circuit. The notes carry their own position (EndpointLat/Lon plus the
            // optional LabelLat/Lon label position), so they can still be shown.
            var cornerByNoNote = (circuitNotes ?? [])
                .Where(n => n.SampleIndex.HasValue && !string.IsNullOrWhiteSpace(n.Id))
                .OrderBy(n => n.SampleIndex)
                .Select(n => new TrackReportCorner
                {
                    Name = n.Id,
                    EntryLatMinutes = n.EndpointLat,
                    EntryLonMinutes = n.EndpointLon,
                    Note = n.Text,
                    LabelLat = n.LabelLat,
                    LabelLon = n.LabelLon,
                    SampleIndex = n.SampleIndex,
                })
                .ToList();

            // Notes without a sample index or with a blank Id were left out above. The numbers
            // follow sample-index order, so card 1 is the note with the lowest outline index.
            NumberCorners(result: cornerByNoNote);
            return cornerByNoNote;
        }

        /// <summary>
        /// Sets the 1-based <see cref="TrackReportCorner.Number">position labels</see> from the list order.
        /// </summary>
        private static void NumberCorners(List<TrackReportCorner> result)
        {
            // For example, three cards get 1, 2 and 3 in list order, overwriting any number
            // already set.
            for (var i = 0; i < result.Count; i++)
            {
                result[i].Number = i + 1;
            }
        }

        /// <summary>
        /// Reads the recording's own date from the first line of the session file. A file that is missing,
        /// unreadable or has no header date yields an empty value.
        /// </summary>
        private static string GetSessionDate(ISessionModel iSessionModel)
        {
            // The session Key is used as the file path here.
            if (string.IsNullOrEmpty(iSessionModel.Key))
            {
                return string.Empty;
            }

            string firstLine;
            try
            {
                // A missing file returns empty before any read. Read errors of the two caught
                // kinds also return empty, while other exceptions propagate.
                if (!File.Exists(iSessionModel.Key))
                {
                    return string.Empty;
                }

                // Only the first line is read; File.ReadLines is lazy, so the rest of the file is
                // not loaded.
                firstLine = File.ReadLines(iSessionModel.Key).FirstOrDefault() ?? string.Empty;
            }

            catch (IOException)
            {
                return string.Empty;
            }

            catch (UnauthorizedAccessException)
            {
                return string.Empty;
            }

            return ParseVboCreationDate(firstLine);
        }

        /// <summary>
        /// Extracts and formats the creation date from a VBO first line.
        /// </summary>
        internal static string ParseVboCreationDate(string firstLine)
        {
            if (string.IsNullOrWhiteSpace(firstLine))
            {
                return string.Empty;
            }

            // The first day/month/year group in the line is used, and the word boundaries stop it
            // matching inside a longer run of digits.
            var match = VboCreationDateRegex.Match(firstLine);
            if (!match.Success)
            {
                return string.Empty;
            }

            // The groups hold one or two digits, or four, so these parses cannot overflow int.
            var day = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            var month = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
            var year = int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);

            try
            {
                // DateTime rejects an impossible combination, such as day 31 of month 2 or month
                // 13, with ArgumentOutOfRangeException, and that yields empty instead of a wrong
                // date.
                var date = new DateTime(year, month, day);
                // The date is shown as a two-digit day, the abbreviated month name in the current
                // culture, and a four-digit year.
                return date.ToString("dd MMM yyyy", CultureInfo.CurrentCulture);
            }

            catch (ArgumentOutOfRangeException)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Descriptor shown under the best lap figure in the report's Summary tab, such as "lap 3 of 4".
        /// An unfinished or zero-length lap, or a session without timed laps, returns empty.
        /// </summary>
        private static string BuildBestLapDescriptor(ISessionModel iSessionModel, ILapModel bestLap)
        {
            // A best lap that fell back to an unfinished or zero-length model gets no descriptor.
            if (bestLap.IsUnfinishedLap || bestLap.Duration <= 0)
            {
                return string.Empty;
            }

            var lapCount = iSessionModel.LapModels.Count(l => !l.IsUnfinishedLap && l.Duration > 0);
            // A non-positive lap number cannot be shown as a position, so it also yields empty.
            if (lapCount == 0 || bestLap.LapNumber <= 0)
            {
                return string.Empty;
            }

            // The literal is used only when the localization lookup returns null; {0} is the best
            // lap's number and {1} the finished lap count.
            var lapWording = LocalizationService.Instance["SummaryBestLapDescriptor"] ?? "lap {0} of {1}";

            return string.Format(CultureInfo.CurrentCulture, lapWording, bestLap.LapNumber, lapCount);
        }
        /// <summary>
        /// Builds the text for the gap between the ideal and best laps in seconds, to three
        /// decimals, and is empty when either duration is not positive. For example, ideal 92.345
        /// and best 93.000 give a delta of -0.655 and the text "Δ -0.655s", and an equal pair gives
        /// "Δ +0.000s".
        /// </summary>
        private string BuildIdealLapDelta(ILapModel bestLap, ILapModel? idealLap)
        {
            if (idealLap is null || bestLap.Duration <= 0 || idealLap.Duration <= 0)
            {
                return string.Empty;
            }

            var delta = idealLap.Duration - bestLap.Duration;
            var sign = delta < 0
                ? "-"
                : "+";

            // The sign is prepended by hand and only the magnitude is formatted, so the minus sign
            // never comes from the culture's number format.
            return "Δ " + sign + Math.Abs(delta).ToString("F3", CultureInfo.CurrentCulture) + "s";
        }

        /// <summary>
        /// Formats a duration in seconds as hh:mm:ss; empty when it is not positive.
        /// </summary>
        private static string FormatSessionDuration(double durationSeconds)
        {
            // Zero or negative means there is no duration to show, so the field is left empty.
            if (durationSeconds <= 0)
            {
                return string.Empty;
            }

            var ts = TimeSpan.FromSeconds(durationSeconds);
            // The hh custom specifier shows the hours component, and the escaped colons keep the
            // separator literal whatever the culture.
            return ts.ToString(@"hh\:mm\:ss", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Names the corner nearest to <paramref name="lat"/>/<paramref name="lon"/>, which are the native VBO minutes the
        /// session peaks carry. Empty <paramref name="corners"/> or a cleared peak yields an empty string, which the view
        /// uses to collapse the location readout.
        /// </summary>
        private static string FindNearestCornerName(IReadOnlyList<TrackReportCorner> corners, double lat, double lon)
        {
            // No corners to name, or no peak to locate - empty string tells the view to collapse.
            if (corners.Count == 0)
            {
                return string.Empty;
            }

            // 0,0 is what ComputeSessionPeaks leaves when no peak was found, so it is read as no
            // peak.
            if (lat == 0 && lon == 0)
            {
                return string.Empty;
            }
            
            // Squared differences are compared in the minute units both sides use; the square root
            // is skipped because it would not change which corner is nearest. On a tie the earlier
            // corner is kept.
            var nearestIndex = 0;
            var nearestDistance = double.MaxValue;

            for (var i = 0; i < corners.Count; i++)
            {
                var dLat = corners[i].EntryLatMinutes - lat;
                var dLon = corners[i].EntryLonMinutes - lon;
                var distance = (dLat * dLat) + (dLon * dLon);
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearestIndex = i;
                }
            }

            return corners[nearestIndex].Name;
        }

        /// <summary>
        /// "NAME · value unit" for a summary row. An empty corner name yields an empty string rather than a
        /// half-built "· 1.97 G".
        /// </summary>
        private static string FormatLocationWithValue(
            string cornerName,
            double absValue,
            string fmt,
            string unitLabel,
            bool signed,
            double rawValue)
        {
            // Without a corner name the whole row is empty, including the value.
            if (string.IsNullOrEmpty(cornerName))
            {
                return string.Empty;
            }

            // When signed is set and the raw value is negative, the magnitude is negated; for
            // example, absValue 1.23 with rawValue -1.23 shows -1.23.
            var shown = signed && rawValue < 0 ? -absValue : absValue;
            return $"{cornerName} · {shown.ToString(fmt, CultureInfo.CurrentCulture)} {unitLabel}";
        }

        /// <summary>
        /// Used when the circuit has no corner definitions: moves the coordinates of circuit notes that have a
        /// sample index onto the matching point of the circuit outline, and adds a note at the turn-in point of
        /// each braking event on the best lap that has no note yet.
        /// </summary>
        /// <param name="iSessionModel">The session being shown.</param>
        /// <param name="bestLap">The session's best lap, whose braking events are analysed.</param>
        /// <param name="sessionsModel">Provides the circuit's displayed outline, which the coordinates must match.</param>
        private static void SeedCircuitNotesFromRecording(ISessionModel iSessionModel, ILapModel bestLap, ISessionsModel sessionsModel)
        {
            // Seeding needs the circuit outline to map coordinates and sample indices onto;
            // without it, or without best-lap samples, the notes are left untouched.
            var outline = sessionsModel.CurrentCircuit?.OutlineSamples;
            if (outline is not { Count: > 0 })
            {
                return;
            }

            if (bestLap.SampleModels.Count == 0)
            {
                return;
            }

            // The list is created on first use, so seeded notes are stored on the session itself.
            iSessionModel.CircuitNotes ??= [];

            // Re-point each note that has a sample index at the matching outline point.
            for (var i = 0; i < iSessionModel.CircuitNotes.Count; i++)
            {
                var note = iSessionModel.CircuitNotes[i];

                // Notes without an index, or with an index outside the outline, keep their
                // coordinates.
                if (note.SampleIndex is not { } s || s < 0 || s >= outline.Count)
                {
                    continue;
                }

                // The outline stores latitude as -Y and longitude as X.
                var lat = -outline[s].Y;
                var lon = outline[s].X;

                // A note is replaced only when a coordinate differs by 1e-9 or more, and the
                // negated test also treats NaN as a difference. CircuitNote is a record, so "with"
                // builds a new note that replaces the list slot.
                if (!(Math.Abs(note.EndpointLat - lat) < 1e-9) || !(Math.Abs(note.EndpointLon - lon) < 1e-9))
                {
                    iSessionModel.CircuitNotes[i] = note with { EndpointLat = lat, EndpointLon = lon };
                }
            }

            // These are the indices already taken by notes, including those just re-pointed, so a
            // second event at the same outline point, or a repeat call, adds no duplicate.
            var existingAtIndex = iSessionModel.CircuitNotes
                .Where(n => n.SampleIndex.HasValue)
                .Select(n => n.SampleIndex!.Value)
                .ToHashSet();

            // Braking events are analysed on the best lap only.
            var analysis = InsightsService.Analyse(iSessionModel, bestLap, null, null);

            foreach (var turn in analysis.BrakingEvents)
            {
                // TurnInPointIndex indexes the best lap's own samples; the turn-in position is
                // then mapped to the nearest outline point.
                var sample = bestLap.SampleModels[turn.TurnInPointIndex];
                var sampleLat = sample.GetChannelValue(VBoxChannel.Latitude);
                var sampleLon = sample.GetChannelValue(VBoxChannel.Longitude);

                var sampleIndex = InsightsService.FindNearestOutlineIndex(outline, sampleLat, sampleLon);
                // HashSet.Add returns false for an index already present, which skips it; when it
                // returns true, it also reserves the index for the note added below.
                if (sampleIndex is not { } index || !existingAtIndex.Add(index))
                {
                    continue;
                }

                // The Id is formatted from the resource label with the outline index, so it
                // differs between seeded notes. New notes are appended in event order, and
                // BuildCorners later sorts them by index.
                iSessionModel.CircuitNotes.Add(new CircuitNote
                {
                    Id = string.Format(Resources.CoachTurnLabel, index),
                    SampleIndex = index,

                    // Same outline mapping as above.
                    EndpointLat = -outline[index].Y,
                    EndpointLon = outline[index].X,

                    Text = string.Empty,
                });
            }
        }

        /// <summary>
        /// Formats a lap duration in seconds as mm:ss.fff; empty when it is not positive.
        /// </summary>
        private static string FormatDurationLabel(double durationSeconds)
        {
            if (durationSeconds <= 0)
            {
                return string.Empty;
            }

            // For example, 83.456 seconds gives 01:23.456.
            return TimeSpan.FromSeconds(durationSeconds).ToString(@"mm\:ss\.fff");
        }

        /// <summary>
        /// Localizes the weather recorded in the file when it names a known weather type; otherwise returns it as written.
        /// </summary>
        private static string FormatWeatherForReport(string weatherFromVbo)
        {
            if (string.IsNullOrWhiteSpace(weatherFromVbo))
            {
                return string.Empty;
            }

            // Parsing ignores case. A name that does not parse, or that parses to the enum's
            // default value, is shown exactly as written in the file.
            if (!Enum.TryParse<WeatherTypes>(weatherFromVbo, true, out var weatherType) || weatherType == default(WeatherTypes))
            {
                return weatherFromVbo;
            }

            return weatherType.LocalizedString();
        }

        /// <summary>
        /// Writes the report's corners back to the session's circuit notes. A corner is matched to its note by
        /// sample index, or by name when it has none; a corner without sample index, note or label position
        /// removes its note.
        /// </summary>
        /// <param name="iSessionModel">The session to update.</param>
        /// <param name="corners">The corners shown in the report.</param>
        public void CommitCornersToSession(ISessionModel iSessionModel, IReadOnlyList<TrackReportCorner> corners)
        {
            // An empty card list leaves the notes untouched, so no note is removed.
            if (corners.Count == 0)
            {
                return;
            }

            iSessionModel.CircuitNotes ??= [];

            foreach (var corner in corners)
            {
                // Cards with a sample index, which come from seeded or recorded notes, are matched
                // by index; cards from corner definitions carry none and are matched ordinally by
                // Id against the corner name.
                var existingIndex = corner.SampleIndex.HasValue
                    ? iSessionModel.CircuitNotes.FindIndex(n => n.SampleIndex == corner.SampleIndex)
                    : iSessionModel.CircuitNotes.FindIndex(n => string.Equals(n.Id, corner.Name, StringComparison.Ordinal));

                var hasNote = !string.IsNullOrEmpty(corner.Note);
                var hasLabel = corner.LabelLat.HasValue && corner.LabelLon.HasValue;

                // Only cards without a sample index can be removed, so a seeded note survives even
                // when its text is cleared. For example, a defined corner whose note was erased
                // and that has no label position loses its stored note.
                if (!corner.SampleIndex.HasValue && !hasNote && !hasLabel)
                {
                    if (existingIndex >= 0)
                    {
                        iSessionModel.CircuitNotes.RemoveAt(existingIndex);
                    }

                    continue;
                }

                // The whole note is rebuilt from the card, so coordinates, text and label position
                // all take the card's values.
                var note = new CircuitNote
                {
                    Id = corner.Name,
                    SampleIndex = corner.SampleIndex,
                    EndpointLat = corner.EntryLatMinutes,
                    EndpointLon = corner.EntryLonMinutes,
                    Text = corner.Note,
                    LabelLat = corner.LabelLat,
                    LabelLon = corner.LabelLon,
                };

                // Replacing in place keeps the note's position in the list; an unmatched card is
                // appended.
                if (existingIndex >= 0)
                {
                    iSessionModel.CircuitNotes[existingIndex] = note;
                }
                else
                {
                    iSessionModel.CircuitNotes.Add(note);
                }
            }
        }

        /// <summary>
        /// Finds the lap in <paramref name="laps"/> with the given key; <c>null</c> when the key is empty or unknown.
        /// </summary>
        private static ILapViewModel? FindLapByKey(string? key, List<ILapViewModel> laps)
        {
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }

            // Keys are compared with ==, an ordinal, case-sensitive match, and the first lap with
            // that key wins.
            return laps.FirstOrDefault(l => l.Key == key);
        }
    }
}
