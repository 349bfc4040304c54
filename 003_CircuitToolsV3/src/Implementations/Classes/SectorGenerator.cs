/*
 * Regenerates track sectors from one reference lap and pushes the results into every lap, ideal
 * lap and view model. ForAllSessions resolves the reference lap, asks the generation service for
 * sectors using the general settings, marks them on every lap, and computes sector times. It then
 * rebuilds each session's ideal lap and the multi-session ideal lap, and refreshes lap view
 * models, deltas and the session summary. Model updates run on the calling thread, while
 * view-model writes go through Invoke. A busy flag makes a call that arrives during a run return
 * without doing anything.
 */
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Implementations.ViewModels;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows; // Needed for Application.Current

namespace CircuitToolsV3.Implementations.Classes
{
    /// <summary>
    /// Holds no data of its own between runs apart from the busy flag; every result is written into
    /// the shared sessions model and sessions view model.
    /// </summary>
    internal class SectorGenerator : ISectorGenerator
    {
        #region Fields

        /// <summary>
        /// Collaborators come in through the constructor and are kept for the object's lifetime;
        /// the sessions model and view model are read and overwritten on each run.
        /// </summary>
        private IGeneralSettingsModel iGeneralSettingsModel;
        private ISessionsModel iSessionsModel;
        private ISessionsViewModel iSessionsViewModel;
        private ISessionService iSessionService;
        private ISectorGenerationService iSectorGenerationService;
        private ILapService iLapService;

        // Reentrancy guards
        private readonly object sectorGenerationLock;
        /// <summary>
        /// Set at the start of ForAllSessions and cleared in its finally block; while it is true, a
        /// new call returns immediately instead of running a second generation.
        /// </summary>
        private bool sectorGenerationBusy;

        #endregion

        #region Constructors

        public SectorGenerator(IGeneralSettingsModel iGeneralSettingsModel,
                               ISessionsModel iSessionsModel,
                               ISessionsViewModel iSessionsViewModel,
                               ISessionService iSessionService,
                               ISectorGenerationService iSectorGenerationService,
                               ILapService iLapService)
        {
            this.iGeneralSettingsModel = iGeneralSettingsModel;
            this.iSessionsModel = iSessionsModel;
            this.iSessionsViewModel = iSessionsViewModel;
            this.iSessionService = iSessionService;
            this.iSectorGenerationService = iSectorGenerationService;
            this.iLapService = iLapService;

            this.sectorGenerationLock = new object();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns without changes when there are no session view models, when no reference lap is
        /// chosen outside SessionMode.All, or when the reference key does not resolve to a lap
        /// model. Sectors are stored in iSessionsModel.Sectors before marking, timing and ideal-lap
        /// creation so that those steps all see the new sectors.
        /// </summary>
        public void ForAllSessions()
        {
            // Prevent re-entrancy (recursion)
            if (this.sectorGenerationBusy)
                return;
            lock (this.sectorGenerationLock)
            {
                this.sectorGenerationBusy = true;
            }

            // The finally block clears the busy flag on every exit path, including the early
            // returns and any exception, so later calls are not blocked.
            try
            {
                if (!this.iSessionsViewModel.SessionViewModels.Any())
                    return;

                #region Initial Logic
                ILapModel? lapModel = null;

                // In SessionMode.All with no reference chosen, the first session's whole-session
                // model becomes the reference. Its view model is stored as ReferenceLapViewModel,
                // so later runs take the key lookup path. If that session has no whole-session
                // view model or the lookup fails, lapModel stays null and the run ends below.
                if (this.iSessionsViewModel.ReferenceLapViewModel == null)
                {
                    // Handle SessionMode.All configuration if needed.
                    if (this.iGeneralSettingsModel.SessionMode == SessionMode.All)
                    {
                        ISessionViewModel? first = this.iSessionsViewModel.SessionViewModels.FirstOrDefault();
                        if (first?.WholeSessionViewModel != null)
                        {
                            var (sessionModel, sessionViewModel) = this.iSessionService.GetSessionModelAndSessionViewModelMatchingKey(first.Key);
                            if (sessionModel != null && sessionViewModel != null)
                            {
                                lapModel = sessionModel.WholeSessionModel;
                                this.iSessionsViewModel.ReferenceLapViewModel = sessionViewModel.WholeSessionViewModel;
                            }
                        }
                    }
                    else
                    {
                        // Exit early because we don't have a reference lap.
                        return;
                    }
                }

                string? referenceKey = this.iSessionsViewModel.ReferenceLapViewModel?.Key;
                // Only fetch if we don't already have one (preserves behavior if earlier branch already set it)
                if (lapModel == null && !string.IsNullOrEmpty(referenceKey))
                {
                    lapModel = this.iSessionService.GetLapModel(referenceKey);
                }

                if (lapModel == null)
                    return;
                #endregion

                #region Generate Sectors
                // Replaces the whole sector list, using the generation mode, gate width and number
                // of sectors from the general settings.
                this.iSessionsModel.Sectors = this.iSectorGenerationService.GenerateSectors(lapModel,
                                                                                            this.iGeneralSettingsModel.SectorGenerationMode,
                                                                                            this.iGeneralSettingsModel.GateWidthMetres,
                                                                                            this.iGeneralSettingsModel.NumberOfSectors);

                List<ILapModel> allLapModels = new();

                // A session with three laps contributes those three laps, and a session with no
                // laps contributes its whole-session model, so lapless recordings still get sector
                // marks and sector times.
                foreach (var sessionModel in this.iSessionsModel.SessionModels)
                {
                    // Prefer lap models if present, else fall back to whole session (single lapless model)
                    List<ILapModel> candidateLaps = sessionModel.LapModels.Count > 0
                        ? sessionModel.LapModels.ToList()
                        : new List<ILapModel> { sessionModel.WholeSessionModel };

                    allLapModels.AddRange(candidateLaps);
                }

                this.iSessionService.MarkSectors(this.iSessionsModel.Sectors, allLapModels);
                allLapModels.ForEach(l => this.iLapService.CalculateSectorTimes(l, this.iSessionsModel.Sectors));
                #endregion

                #region Refresh Views Common Logic

                // CREATE IDEAL LAPS
                for (int sessionIndex = 0; sessionIndex < this.iSessionsModel.SessionModels.Count; sessionIndex++)
                {
                    // CreateIdealLap replaces the ideal lap model, so video filenames are cached
                    // first. They are restored only when the cache is non-empty and a new ideal
                    // lap was produced.
                    var videoFilenames = this.iSessionsModel.SessionModels[sessionIndex].IdealLapModel?.VideoFilenames; // If the ideal lap already exists cache the video filenames from the ideallap model

                    (this.iSessionsModel.SessionModels[sessionIndex].IdealLapModel,
                     this.iSessionsModel.SessionModels[sessionIndex].IdealLapSources) = this.iLapService.CreateIdealLap(sessionIndex);

                    if (videoFilenames != null && videoFilenames.Any() && this.iSessionsModel.SessionModels[sessionIndex].IdealLapModel != null)
                    {
                        this.iSessionsModel.SessionModels[sessionIndex].IdealLapModel.VideoFilenames = videoFilenames; // ... and restore the cached video filenames to the updated ideal lap model
                    }

                    ISessionModel? sessionModel = this.iSessionsModel
                                                      .SessionModels
                                                      .ElementAtOrDefault(sessionIndex);

                    // Each session announces its update after its ideal lap has been rebuilt.
                    if (sessionModel != null)
                        IServiceHelper.Send(SessionModelUpdateMessage.Create(sessionModel));

                    var sessionViewModel = this.iSessionsViewModel
                                              .SessionViewModels
                                              .FirstOrDefault(s => s.Key == this.iSessionsModel
                                                                                .SessionModels[sessionIndex].Key);

                    // A view model is created only when the session has none yet; an existing
                    // ideal lap view model is refreshed further down through RefreshLap instead.
                    if (sessionViewModel != null && sessionViewModel.IdealLapViewModel == null && this.iSessionsModel.SessionModels[sessionIndex].IdealLapModel != null)
                    {
                        // Ideal may already be computed in model
                        ILapModel? idealLapModel = this.iSessionsModel
                                                       .SessionModels[sessionIndex]
                                                       .IdealLapModel;

                        // The lambda captures the local model, so a call queued through
                        // BeginInvoke still uses this session's ideal lap even if it runs later.
                        Invoke(() => sessionViewModel.IdealLapViewModel = idealLapModel.ToViewModel(LapType.Ideal));
                    }
                }

                // Refresh all lap view models from their models
                foreach (ILapModel l in allLapModels)
                {
                    // Lap view models are looked up by key; laps without a view model get only
                    // their model updates.
                    var lapViewModel = this.iSessionService
                                           .GetLapViewModel(l.Key);

                    if (lapViewModel != null)
                        Invoke(() => lapViewModel.RefreshLap(l, true));
                }

                // Refresh sessions view models ideal laps
                foreach (var idealLapModel in this.iSessionsModel
                                                  .SessionModels
                                                  .Where(s => s.IdealLapModel != null)
                                                  .Select(s => s.IdealLapModel)
                                                  .ToList())
                {
                    if (idealLapModel != null)
                    {
                        var lapViewModel = this.iSessionService.GetLapViewModel(idealLapModel.Key);
                        if (lapViewModel != null)
                            Invoke(() => lapViewModel.RefreshLap(idealLapModel, true));
                    }
                }

                // CREATE MULTI LAP
                (this.iSessionsModel.IdealLapModel,
                 this.iSessionsModel.IdealLapSources) = this.iLapService.CreateIdealLap();

                // Selection is read before the multi ideal view model is replaced, so the new one
                // keeps the old IsSelected state; when there was no previous one, it starts
                // unselected.
                bool? isMultiSelected = this.iSessionsViewModel.IdealLapViewModel?.IsSelected;
                ILapModel? multiIdealLapModel = this.iSessionsModel.IdealLapModel;

                Invoke(() =>
                {
                    this.iSessionsViewModel.IdealLapViewModel = multiIdealLapModel?.ToViewModel(LapType.Multi);

                    if (this.iSessionsViewModel.IdealLapViewModel != null)
                        this.iSessionsViewModel.IdealLapViewModel.IsSelected = isMultiSelected ?? false;
                });

                // REFRESH ALL LAP AND SESSION VIEW MODELS WITH UPDATED MODEL DATA
                List<ILapModel?> allLapsModelsIncludingIdeal = (this.iSessionsModel.SessionModels.SelectMany(s => s.LapModels)
                                                                .Union(this.iSessionsModel.SessionModels.Select(s => s.IdealLapModel))).ToList();

                // Union removes duplicates among the session laps and per-session ideal laps, and
                // the multi-session ideal lap is appended last. Null entries are skipped in the
                // loop.
                allLapsModelsIncludingIdeal.Add(this.iSessionsModel.IdealLapModel);

                string? referenceLapKey = lapModel.Key;
                double referenceLapDuration = lapModel.Duration;

                foreach (ILapModel? ilapModel in allLapsModelsIncludingIdeal)
                {
                    if (ilapModel != null)
                    {
                        // The reference lap shows its own full duration, and every other lap shows
                        // its difference from it. For example, with a reference of 90.0, a lap of
                        // 92.5 gets 2.5, a lap of 88.0 gets -2.0, and the reference itself gets
                        // 90.0.
                        double deltaDuration = string.Equals(ilapModel.Key, referenceLapKey)
                            ? referenceLapDuration
                            : ilapModel.Duration - referenceLapDuration;

                        var lapVM = this.iSessionService.GetLapViewModel(ilapModel.Key);
                        if (lapVM != null)
                            Invoke(() => lapVM.Delta = deltaDuration);
                    }
                }

                // Only the first selected session's summary is recalculated; if no session is
                // selected, the summary is left as it was.
                var sessionWhereAnyLapIsSelectedViewModel = this.iSessionsViewModel.SessionViewModels.FirstOrDefault(m => m.IsSelected);
                if (sessionWhereAnyLapIsSelectedViewModel != null)
                {
                    this.iSessionService.UpdateSessionsSummaryData(sessionWhereAnyLapIsSelectedViewModel);
                }
                #endregion
            }
            finally
            {
                this.sectorGenerationBusy = false;
            }
        }
        #endregion

        #region Threading Helpers
        /// <summary>
        /// On the dispatcher thread the action runs synchronously. From any other thread it is
        /// queued with BeginInvoke and the caller does not wait. When there is no application or
        /// dispatcher the action is dropped, so view models are not updated while the models still
        /// are.
        /// </summary>
        private static void Invoke(Action action)
        {
            // Safety: Application.Current might be null in some test scenarios
            if (Application.Current?.Dispatcher == null)
                return;

            if (Application.Current.Dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                Application.Current.Dispatcher.BeginInvoke(action);
            }
        }
        #endregion
    }
}
