/*
 * Central contract for sessions and laps. It builds session models and circuit matches from parsed
 * data files and adds or removes sessions and their view models. It also looks up laps and
 * sessions by key, chooses reference and fastest laps, and assigns colours. Sector marking, lap
 * deltas, alignment and sorting are handled here as well. Many lookups return a tuple of a model
 * and its view model matched by the same key string, so callers get the data object and its
 * display object together. Generation follow-on tasks, regeneration and alignment return Task, so
 * callers must await them before relying on the updated state.
 */
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.ViewModels;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Media;

namespace CircuitToolsV3.Interfaces.Services
{
    public interface ISessionService
    {
        (ISessionModel iSessionModel, List<ICircuitModel> circuitModels) CreateSessionModel(Melmevo.FileRoutines.MelmevoDataFile.ParsedData parsedData);
        void PropagateCircuitNoteLabelOverrides(ISessionModel sessionModel);
        /// <summary>
        /// Asynchronous. It receives the split points that session generation produced, so it can
        /// only run once those split points exist.
        /// </summary>
        Task SessionGenerationFollowOnTasks(List<Melmevo.DataSource.SplitPoint> splitPoints);
        /// <summary>
        /// Takes the existing session model, the parsed data again, and replacement start/finish
        /// and finish split points, so the laps can be rebuilt against moved gates. It is
        /// awaitable.
        /// </summary>
        Task RegenerateSessionModels(ISessionModel sessionModel, Melmevo.FileRoutines.MelmevoDataFile.ParsedData parsedData, Melmevo.DataSource.SplitPoint newStartFinish, Melmevo.DataSource.SplitPoint newFinish);
        /// <summary>
        /// Returns false when the named session and its circuits cannot join the sessions already
        /// open. Because iFailureMessage is an out parameter, the language requires every
        /// implementation to assign it on every return path, success included.
        /// </summary>
        bool SessionCompatibleWithExisting(string sessionDisplayName, List<ICircuitModel> sessionCircuitModels, out IFailureMessage iFailureMessage);
        void AddSessionModel(ISessionModel iSessionModel);
        /// <summary>
        /// Unlike AddSessionModel, this returns the session view model that represents the given
        /// session model, so the caller can use it straight away.
        /// </summary>
        ISessionViewModel AddSessionViewModel(ISessionModel iSessionModel);
        /// <summary>
        /// Returns the matching circuits as a list, so callers must handle several matches or none.
        /// </summary>
        List<ICircuitModel> Identify(Melmevo.FileRoutines.MelmevoDataFile.ParsedData parsedData);
        /// <summary>
        /// Applies one shared set of split points to every lap model passed.
        /// </summary>
        void MarkSectors(List<Melmevo.DataSource.SplitPoint> splitPoints, List<ILapModel> iLapModels);
        /// <summary>
        /// The parameter defaults to null, so the method can be called with no argument.
        /// </summary>
        void SetReferenceLap(ILapViewModel referenceLapViewModel = null);
        /// <summary>
        /// GetLapModel and GetLapViewModel each look up one side by the lap key string. The paired
        /// method below returns both sides for the same key in one call.
        /// </summary>
        ILapModel GetLapModel(string key);
        ILapViewModel GetLapViewModel(string key);
        (ILapModel, ILapViewModel) GetLapModelAndLapViewModelMatchingKey(string key);

        /// <summary>
        /// Returns the AVI start times from the session that owns the specified lap key.
        /// </summary>
        /// <param name="key">The lap key.</param>
        /// <returns>
        /// List of start times in milliseconds for each AVI segment,
        /// or an empty list if the session or lap cannot be found.
        /// </returns>
        List<double> GetAviTimesFromSessionContainingLap(string key);
        /// <summary>
        /// Returns the session model currently selected, rather than looking one up by key.
        /// </summary>
        ISessionModel GetSelectedSession();
        (ISessionModel, ISessionViewModel) GetSessionModelAndSessionViewModelMatchingKey(string sessionKey);

        /// <summary>
        /// Obtains the total number of selected laps across all observed sessions
        /// </summary>
        /// <returns>The total number of selected laps</returns>
        int GetSelectedLapCount();

        /// <summary>
        /// Acts on a session view model, not a model, so it works on the session as it is
        /// displayed.
        /// </summary>
        void SelectFastestLap(ISessionViewModel iSessionViewModel);

        #region Meta Display - Moved from MetaViewModel
        #region Access methods

        /// <summary>
        /// Gets the reference lap and reference lap view models within this session collection
        /// </summary>
        (ILapModel iLapModel, ILapViewModel iLapViewModel) GetReferenceLapModelAndViewModel();

        /// <summary>
        /// Obtains a set of lap view models that are both selected in a session and enabled by the parent lap view model
        /// </summary>
        List<ILapViewModel> AssignColoursToSelectedLaps();

        /// <summary>
        /// Both this and GetSessionDisplayColour derive a per-session value from the session model:
        /// one returns an index, the other a WPF Color.
        /// </summary>
        int GetSessionColourIndex(ISessionModel iSessionModel);
        
        Color GetSessionDisplayColour(ISessionModel iSessionModel);

        /// <summary>
        /// Returns the session models as an ordered list, sorted by pace.
        /// </summary>
        List<ISessionModel> GetSessionModelsOrderedByPace();
        /// <summary>
        /// Returns a single session model, the one designated as reference.
        /// </summary>
        ISessionModel GetReferenceSessionModel();
        /// <summary>
        /// selectedSector is a nullable int that defaults to null, so calling with no argument
        /// passes no selected sector.
        /// </summary>
        void AssignColoursToSectors(int? selectedSector = null);

        /// <summary>
        /// Obtains the session and the lap model corresponding to a lap key
        /// </summary>
        (ISessionModel sessionModel, ILapModel lapModel) GetSessionModelAndLapModelMatchingKey(string lapKey);

        /// <summary>
        /// Gets the session and lap view models matching a lap key
        /// </summary>
        (ISessionViewModel, ILapViewModel) GetSessionViewModelAndLapViewModelMatchingKey(string lapKey);

        /// <summary>
        /// Obtains all session models in the session view, selected or not
        /// </summary>
        List<ISessionModel> GetAllSessionModels();
        #endregion // Access methods

        #region Alter methods

        /// <summary>
        /// Takes the session view model, the display object, as the handle for removal.
        /// </summary>
        void RemoveSessionModel(ISessionViewModel iSessionViewModel);
        /// <summary>
        /// Summary data is refreshed per session, using that session's view model.
        /// </summary>
        void UpdateSessionsSummaryData(ISessionViewModel iSessionViewModel);
        /// <summary>
        /// Takes no arguments, so it works from state the implementation already holds; the
        /// graph-view variant below is handed an explicit reference lap and lap list instead.
        /// </summary>
        void UpdateLapDeltasForSessionView();
        void UpdateLapDeltasForGraphView(ILapModel referenceLapModel, List<ILapModel> iLapModels);
        /// <summary>
        /// Takes a sample index, not a distance or a time, to identify the position.
        /// </summary>
        void SetSectorNumber(int sampleIndex);

        /// <summary>
        /// Sets the lap view model sector times from the lap models, along with the coloured distribution
        /// of sector order
        /// </summary>
        void SetLapViewModelDurationSectorTimes(ISessionViewModel iSessionViewModel, ISessionModel iSessionModel);

        /// <summary>
        /// Obtains all selected lap models and lap view models across all sessions
        /// </summary>
        (List<ILapModel>, List<ILapViewModel>) GetAllSelectedLapModelsAndLapViewModels();

        /// <summary>
        /// Obtains all selected ideal lap models and lap view models across all sessions
        /// </summary>
        (List<ILapModel>, List<ILapViewModel>) GetAllSelectedIdealLapModelsAndIdealLapViewModels();

        /// <summary>
        /// Obtains all lap models and lap view models across all sessions
        /// </summary>
        (List<ILapModel>, List<ILapViewModel>) GetAllLapModelsAndLapViewModels();

        /// <summary>
        /// Obtains all lap models and lap view models across a specific session
        /// </summary>
        (List<ILapModel>, List<ILapViewModel>) GetAllLapModelsAndLapViewModelsForSession(string sessionKey);

        /// <summary>
        /// Obtains all selected lap models and lap view models across a specific session
        /// </summary>
        /// <param name="sessionKey">
        /// The hash key of the session containing the laps
        /// </param>
        (List<ILapModel>, List<ILapViewModel>) GetAllSelectedLapModelsAndLapViewModelsForSession(string sessionKey);

        /// <summary>
        /// Obtains lap models and lap view models matching the specified keys
        /// </summary>
        /// <param name="lapKeys">
        /// The list of hash keys corresponding to laps
        /// </param>
        (List<ILapModel>, List<ILapViewModel>) GetAllLapModelsAndLapViewModelsMatchingKeys(List<string> lapKeys);

        /// <summary>
        /// Remove all lap view models from the observable collections
        /// </summary>
        void RemoveAllLapViewModels();

        /// <summary>
        /// Perform lap alignment
        /// </summary>
        Task AlignLaps();

        /// <summary>
        /// Reset data used for lap alignment
        /// </summary>
        void ResetLapAlignment();

        /// <summary>
        /// Obtains the session model containing a lap referenced by lap key
        /// </summary>
        ISessionModel GetSessionModelForLapKey(string lapKey);

        /// <summary>
        /// Obtains the session view model containing a lap referenced by lap key
        /// </summary>
        ISessionViewModel GetSessionViewModelForLapKey(string lapKey);
        #endregion // Alter methods
        #endregion // Meta Display - Moved from MetaViewModel

        (List<ICircuitModel>, Melmevo.DataSource.SplitPoint, Melmevo.DataSource.SplitPoint) DetermineCircuitToSelect(Melmevo.FileRoutines.MelmevoDataFile.ParsedData parsedData);
        /// <summary>
        /// sortProperty names the property to order by as a string. ascending defaults to true, so
        /// pass false for descending order. The result comes back as a sequence rather than a list.
        /// </summary>
        IEnumerable<ILapViewModel> SortLaps(IEnumerable<ILapViewModel> laps, string sortProperty, bool ascending = true);
        /// <summary>
        /// Takes no arguments, so it resets lap colours across whatever laps the implementation
        /// holds.
        /// </summary>
        void ResetLapColours();
        /// <summary>
        /// Takes no arguments, so it resets split state across whatever the implementation holds.
        /// </summary>
        void ResetSplits();
    }
}
