/*
 * Declares the map view state: the map model and map view model, lap model pairs with their
 * plotted data, start/finish, pit and sector markers, sector colouring and editing, and the map
 * provider. UpdateMapVisibility and UpdateMapContextInfo are its two methods.
 */
using System.Collections.Generic;
using System.ComponentModel;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Interfaces.Models;
using Melmevo.MapsLibrary.Model;
using Melmevo.MapsLibrary.Win.ViewModels;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Interfaces.Classes;

namespace CircuitToolsV3.Interfaces.ViewModels
{
    public interface IMapViewModel
    {
        bool ShowMap { get; }
        IMapModel MapModel { get; }
        MapViewModel Map { get; }
        List<(ILapModel iLapModel, ILapViewModel iLapViewModel)> LapModels { get; set; }
        BindingList<IMapDataViewModel> LapData { get; set; }
        List<MapDataPoint> StartFinish { get; set; }
        /// <summary>
        /// PitEntry and PitExit are nullable, so either one can be absent.
        /// </summary>
        MapDataPoint? PitEntry { get; set; }
        MapDataPoint? PitExit { get; set; }
        /// <summary>
        /// Maps an int sector key to a named pair of indexes, indexFrom and indexTo.
        /// </summary>
        Dictionary<int, (int indexFrom, int indexTo)> SectorIndexes { get; set; }
        /// <summary>
        /// Nullable, so having no selected sector is a valid state.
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
        void UpdateMapVisibility();
        void UpdateMapContextInfo();
        bool ShowSettings { get; set; }
    }
}
