/*
 * Declares the sessions view state: the session list, the reference and ideal laps, summary laps,
 * the current sector and lap, sort descriptions and the session mode.
 */
using ActiproSoftware.Windows.Data;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace CircuitToolsV3.Interfaces.ViewModels
{
    public interface ISessionsViewModel
    {
        bool ReferenceLapAlwaysFastest { get; set; }
        /// <summary>
        /// SessionViewModels and SummaryLapViewModels have only getters, so callers can change
        /// their contents but cannot replace the collections.
        /// </summary>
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
        /// Takes a property name as a string, which lets outside code raise change notification for
        /// any property.
        /// </summary>
        void RaisePropertyChanged(string propertyName);
    }
}
