/*
 * Defines two contracts. ISessionViewModel describes one loaded session with its laps, ideal lap,
 * whole-session lap and selection flag. ISessionsViewModel holds all sessions, the reference and
 * ideal laps, summary laps, the current sector and lap, sort descriptions and the session mode.
 * Both expose refresh methods, and ISessionsViewModel lets outside code raise property-change
 * notifications by name.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CircuitToolsV3.Implementations.Enums;

namespace CircuitToolsV3.Interfaces.ViewModels
{
    public interface ISessionViewModel
    {
        string Key { get; set; }
        string DisplayName { get; set; }
        ObservableCollection<ILapViewModel> LapViewModels { get; set; }
        ILapViewModel IdealLapViewModel { get; set; }
        bool IsSelected { get; set; }
        /// <summary>
        /// The whole session is exposed through the same ILapViewModel type as a single lap.
        /// </summary>
        ILapViewModel WholeSessionViewModel { get; set; }
        void RefreshLaps();
    }

    public interface ISessionsViewModel
    {
        /// <summary>
        /// SessionViewModels and SummaryLapViewModels are get-only. Callers change the contents of
        /// these collections but cannot replace the instances.
        /// </summary>
        bool ReferenceLapAlwaysFastest { get; set; }
        ObservableCollection<ISessionViewModel> SessionViewModels { get; }
        ILapViewModel ReferenceLapViewModel { get; set; }
        ILapViewModel IdealLapViewModel { get; set; }
        ObservableCollection<ILapViewModel> SummaryLapViewModels { get; }
        int CurrentSector { get; set; }
        int CurrentLap { get; set; }
        void RefreshSessionsAndLaps();
        SortDescriptionCollection SessionSortDescriptions { get; set; }
        SessionMode SessionMode { get; set; }
        /// <summary>
        /// Takes the property name as a string, so a misspelt name raises a notification that no
        /// binding matches.
        /// </summary>
        void RaisePropertyChanged(string propertyName);
    }
}
