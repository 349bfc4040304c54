/*
 * Defines the contract for the track-map view model. It covers the map model and map control view
 * model, the drawn laps, start/finish and pit points, sector index ranges and selection, sector
 * editing and highlighting, map provider and cursor choices, and context info. The three methods
 * let callers recompute visibility and context info, or apply a corner-label change, after
 * changing state.
 */
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using Melmevo.MapsLibrary.Model;
using Melmevo.MapsLibrary.Win.ViewModels;
using System.Collections.Generic;
using System.ComponentModel;

namespace CircuitToolsV3.Interfaces.ViewModels
{
    public interface IMapViewModel
    {
        bool ShowMap { get; }
        IMapModel MapModel { get; }
        MapViewModel Map { get; }
        /// <summary>
        /// Each entry pairs a lap model with its lap view model, so the two stay matched by
        /// position in the list.
        /// </summary>
        List<(ILapModel, ILapViewModel)> LapModels { get; set; }
        /// <summary>
        /// BindingList raises ListChanged when items are added, removed or replaced, so bound views
        /// can react to lap lines coming and going.
        /// </summary>
        BindingList<IMapDataViewModel> LapData { get; set; }
        List<MapDataPoint> StartFinish { get; set; }
        /// <summary>
        /// PitEntry and PitExit are nullable, so code that reads them must handle a missing pit
        /// point.
        /// </summary>
        MapDataPoint? PitEntry { get; set; }
        MapDataPoint? PitExit { get; set; }
        /// <summary>
        /// Maps a sector number to the start and end index of that sector, as a named tuple.
        /// </summary>
        Dictionary<int, (int startIndex, int endIndex)> SectorIndexes { get; set; }
        /// <summary>
        /// Nullable, so there may be no selected sector.
        /// </summary>
        int? SelectedSector { get; set; }
        bool CenterOnVehicle { get; set; }
        bool SectorHighlighting { get; set; }
        List<SectorColourPalette> SectorColourPalettes { get; }
        SectorColourPalette SectorColourPalette { get; set; }
        List<MapProviderType> MapProviders { get; }
        MapProviderType MapProvider { get; set; }
        MapCursorType MapCursorType { get; set; }
        List<MapDataPoint> EditedSectorSplits { get; set; }
        IMapContextInfo MapContextInfo { get; }
        bool IsEditingSectors { get; set; }
        bool ShowMapContextInfo { get; }
        bool ShowSettings { get; set; }
        List<CornerLabelDisplay> CornerLabelDisplays { get; }
        CornerLabelDisplay CornerLabelDisplay { get; set; }
        void UpdateMapVisibility();
        void UpdateMapContextInfo();
        void OnCornerLabelDisplayChanged();
    }
}
