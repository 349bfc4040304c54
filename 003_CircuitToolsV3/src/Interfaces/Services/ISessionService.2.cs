/*
 * Declares the public contract that links parsed logger data to session, lap and circuit models
 * and their view models. Parsed data comes in through CreateSessionModel, Identify and
 * DetermineCircuitToSelect, while lists of split points feed SessionGenerationFollowOnTasks,
 * RegenerateSessionModels and MarkSectors. Most other members look up by string key and return a
 * model, a view model, or both as a named tuple. The rest act on selection, the reference lap,
 * colours, deltas and lap alignment.
 */
using System.Collections.Generic;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.ViewModels;
using System.Threading.Tasks;
using ActiproSoftware.Windows.Data;
using CircuitToolsV3.Implementations.ViewModels;
using Melmevo.Charts;
using Melmevo.DataSource;
using Melmevo.FileRoutines;
using Melmevo.Maths;
using Melmevo.Utilities;
using Melmevo.Utilities.Win;
using ChannelMetadata = CircuitToolsV3.Implementations.Classes.ChannelMetadata;
using ParsedData = Melmevo.FileRoutines.MelmevoDataFile.ParsedData;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Implementations.Classes.ReportSeriesFactory;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.ExtensionMethods;
using CircuitToolsV3.Implementations.MathsChannels;
using CommunityToolkit.Mvvm.Messaging;
using Melmevo.DataTypes;
using Melmevo.Licensing;

namespace CircuitToolsV3.Interfaces.Services
{
    public interface ISessionService
    {
        (ISessionModel iSessionModel, List<ICircuitModel> matchingCircuitModels) CreateSessionModel(ParsedData parsedData);
        /// <summary>
        /// Returns a Task, so a caller must await it to know the work over the given split points
        /// has finished.
        /// </summary>
        Task SessionGenerationFollowOnTasks(List<SplitPoint> splitPoints);
        /// <summary>
        /// Takes two separate split points, newStartFinish and newFinish, together with the
        /// existing model and its parsed data, and is awaitable.
        /// </summary>
        Task RegenerateSessionModels(ISessionModel sessionModel, ParsedData parsedData, SplitPoint newStartFinish, SplitPoint newFinish);
        /// <summary>
        /// Reports the result as a bool with an out failure message; read iFailureMessage after a
        /// false result, because the contract does not say what it holds on success.
        /// </summary>
        bool SessionCompatibleWithExisting(string sessionDisplayName, List<ICircuitModel> sessionCircuitModels, out IFailureMessage iFailureMessage);
        void AddSessionModel(ISessionModel iSessionModel);
        /// <summary>
        /// Unlike AddSessionModel, which returns nothing, this returns the view model it adds, so
        /// the caller can keep it for further setup.
        /// </summary>
        ISessionViewModel AddSessionViewModel(ISessionModel iSessionModel);
        List<ICircuitModel> Identify(ParsedData parsedData);
        void MarkSectors(List<SplitPoint> splitPoints, List<ILapModel> iLapModels);
        /// <summary>
        /// The parameter defaults to null, so calling with no argument is valid; what null selects
        /// is left to the implementation.
        /// </summary>
        void SetReferenceLap(ILapViewModel referenceLapViewModel = null);
        ILapModel GetLapModel(string key);
        ILapViewModel GetLapViewModel(string key);
        (ILapModel iLapModel, ILapViewModel iLapViewModel) GetLapModelAndLapViewModelMatchingKey(string key);
        /// <summary>
        /// Takes a lap key but returns the AVI times of the whole session that holds that lap.
        /// </summary>
        List<double> GetAviTimesFromSessionContainingLap(string key);
        ISessionModel GetSelectedSession();
        (ISessionModel iSessionModel, ISessionViewModel iSessionViewModel) GetSessionModelAndSessionViewModelMatchingKey(string sessionKey);
        int GetSelectedLapCount();
        void SelectFastestLap(ISessionViewModel iSessionViewModel);
        (ILapModel iLapModel, ILapViewModel iLapViewModel) GetReferenceLapModelAndViewModel();
        List<ILapViewModel> AssignColoursToSelectedLaps();
        /// <summary>
        /// selectedSector is a nullable int that defaults to null, so sectors can be coloured
        /// without naming one.
        /// </summary>
        void AssignColoursToSectors(int? selectedSector = null);
        (ISessionModel iSessionModel, ILapModel iLapModel) GetSessionModelAndLapModelMatchingKey(string lapKey);
        (ISessionViewModel iSessionViewModel, ILapViewModel iLapViewModel) GetSessionViewModelAndLapViewModelMatchingKey(string lapKey);
        List<ISessionModel> GetAllSessionModels();
        /// <summary>
        /// Takes the session view model rather than the model.
        /// </summary>
        void RemoveSessionModel(ISessionViewModel iSessionViewModel);
        void UpdateSessionsSummaryData(ISessionViewModel iSessionViewModel);
        void UpdateLapDeltasForSessionView();
        /// <summary>
        /// Unlike UpdateLapDeltasForSessionView, which takes no arguments, this is given the
        /// reference lap model and the lap models to compare.
        /// </summary>
        void UpdateLapDeltasForGraphView(ILapModel referenceLapModel, List<ILapModel> iLapModels);
        /// <summary>
        /// Takes a sample index, an int position, rather than a time.
        /// </summary>
        void SetSectorNumber(int sampleIndex);
        void SetLapViewModelDurationSectorTimes(ISessionViewModel iSessionViewModel, ISessionModel iSessionModel);
        (List<ILapModel> iLapModels, List<ILapViewModel> iLapViewModels) GetAllSelectedLapModelsAndLapViewModels();
        (List<ILapModel> iIdealLapModels, List<ILapViewModel> iIdealLapViewModels) GetAllSelectedIdealLapModelsAndIdealLapViewModels();
        (List<ILapModel> iLapModels, List<ILapViewModel> iLapViewModels)  GetAllLapModelsAndLapViewModels();
        (List<ILapModel> iLapModels, List<ILapViewModel> iLapViewModels) GetAllLapModelsAndLapViewModelsForSession(string sessionKey);
        (List<ILapModel> iLapModels, List<ILapViewModel> iLapViewModels) GetAllSelectedLapModelsAndLapViewModelsForSession(string sessionKey);
        (List<ILapModel> iLapModels, List<ILapViewModel> iLapViewModels) GetAllLapModelsAndLapViewModelsMatchingKeys(List<string> lapKeys);
        void RemoveAllLapViewModels();
        Task AlignLaps();
        /// <summary>
        /// ResetLapAlignment is synchronous, while AlignLaps returns a Task to await.
        /// </summary>
        void ResetLapAlignment();
        ISessionModel GetSessionModelForLapKey(string lapKey);
        ISessionViewModel GetSessionViewModelForLapKey(string lapKey);
        (List<ICircuitModel> sessionCircuitModels, SplitPoint startFinish, SplitPoint finish) DetermineCircuitToSelect(ParsedData parsedData);
        /// <summary>
        /// ascending defaults to true; sortProperty is a property name passed as a string, so a
        /// misspelt name is not caught at compile time.
        /// </summary>
        IEnumerable<ILapViewModel> SortLaps(IEnumerable<ILapViewModel> laps, string sortProperty, bool ascending = true);
        void ResetLapColours();
        void ResetSplits();
    }
}
