/*
 * Declares the bindable state of a lap row: identity, selection and reference flags, duration,
 * delta, Vmax, display colour, and observable sector times and deltas. Id, IsIdealLap and
 * IsMultiLap are read-only, and RefreshSectors is the only method.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;

namespace CircuitToolsV3.Interfaces.ViewModels
{
    public interface ILapViewModel
    {
        string Id { get; }
        string Key { get; set; }
        int LapNumber { get; set; }
        bool IsSelected { get; set; }
        bool IsReferenceLap { get; set; }
        bool IsIdealLap { get; }
        bool IsMultiLap { get; }
        bool IsFastestLap { get; set; }
        double Duration { get; set; }
        string DisplayName { get; set; }
        Color DisplayColour { get; set; }
        bool HasCustomColour { get; set; }
        ObservableCollection<double> SectorTimes { get; set; }
        ObservableCollection<double> SectorDeltas { get; set; }
        double Delta { get; set; }
        double Vmax { get; set; }
        void RefreshSectors();
        bool IsUnfinishedLap { get; set; }
        bool IsHighlighted { get; set; }
    }
}
