/*
 * Display state for one lap. Id is read-only while Key is settable. It also holds the lap number,
 * selection, reference and fastest flags, duration, delta, top speed and colour, plus per-sector
 * times and deltas as observable collections.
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
        /// <summary>
        /// IsIdealLap and IsMultiLap have no setter, unlike the other flags, so consumers can only
        /// read them.
        /// </summary>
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
        /// <summary>
        /// Takes no arguments and returns nothing, so any sector refresh works on this lap's own
        /// state.
        /// </summary>
        void RefreshSectors();
        // Flags from ILapModel for binding convenience
        bool IsUnfinishedLap { get; set; }
        bool IsHighlighted { get; set; }
    }
}
