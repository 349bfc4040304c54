/*
 * Declares a session row: a key, a display name, its laps as an observable collection, an ideal
 * lap, a whole-session lap entry and a refresh method.
 */
using System.Collections.ObjectModel;

namespace CircuitToolsV3.Interfaces.ViewModels
{
    public interface ISessionViewModel
    {
        string Key { get; set; }
        string DisplayName { get; set; }
        ObservableCollection<ILapViewModel> LapViewModels { get; set; }
        ILapViewModel IdealLapViewModel { get; set; }
        bool IsSelected { get; set; }
        ILapViewModel WholeSessionViewModel { get; set; }
        void RefreshLaps();
    }
}
