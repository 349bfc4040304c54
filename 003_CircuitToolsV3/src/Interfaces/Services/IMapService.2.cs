using Melmevo.DataSource;
using Melmevo.FileRoutines.MelmevoDataFile.File;
using Melmevo.MapsLibrary;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.Messaging;
using System.Threading.Tasks;
using CircuitToolsV3.Implementations.Classes;

namespace CircuitToolsV3.Interfaces.Services;

public interface IMapService : IInitializeService,
    IRecipient<SyncTokenMessage>,
    IRecipient<SplitEditCommandMessage>,
    IRecipient<FlagChangedMessage>,
    IRecipient<BareSignalMessage>,
    IRecipient<PlayerStateChangedMessage2>,
    IRecipient<StateChangedMessage>
{
    void AddLapToMap(ILapModel iLapModel, ILapViewModel iLapViewModel);

    /// <summary>
    /// Clears the map of all polylines and markers.
    /// </summary>
    /// <param name="fullReset">True to do a full reset including the analog clock etc</param>
    void ClearMap(bool fullReset = true);

    void ApplySettings();

    /// <summary>
    /// When we add or remove a lap this is a light-weight method to refresh the map without changing zoom etc
    /// </summary>
    Task RefreshMapAsync();

    /// <summary>
    /// Performs a heavy update to the map and recompresses all points
    /// </summary>
    Task RedrawMapAsync(bool zoomAndCentre);

    void SelectSector(int sectorNumber);

    /// <summary>
    /// Handles the RequestCursorPosition message to update the map properly
    /// </summary>
    /// <param name="elapsedSeconds">Pass through the elapsed seconds from message</param>
    Task SetControllingPlayerCursorPositionAsync(decimal elapsedSeconds);

    /// <summary>
    /// Called from CompareViewModel.RemoveSelectedLaps
    /// Removes a lap based on the key
    /// </summary>
    /// <param name="key">a key for the lap</param>
    void RemoveLapFromMap(string key);

    /// <summary>
    /// The DataService will always store original unfiltered data meaning we can always go back to any point we need.
    /// Use this to map from a filtered index back to the original index to return the latitude and Longitude
    /// </summary>
    /// <param name="originalPositionIndex">The DataService LapLineProducer will store arrays of latitude and longitude doubles.</param>
    MapDataPoint? GetLocation(int originalPositionIndex);

    /// <summary>
    /// Maps a cursor value (time or distance) to the correct split point based on graph mode.
    /// </summary>
    /// <param name="cursorValue">The cursor value (time index or distance index)</param>
    /// <param name="splitType">Optional filter by split type</param>
    /// <param name="splitName">Optional filter by split name</param>
    /// <returns>The closest split point</returns>
    SplitPoint GetSplitPoint(double cursorValue, SplitType? splitType = null, string? splitName = null);

    /// <summary>
    /// Zooms the map to fit all visible laps and centres on the combined bounds.
    /// </summary>
    /// <param name="full">When true, zooms to full extents including out-of-bounds coordinates (SetZoomToFullExtents).
    /// When false, zooms to visible coordinates only (SetZoom).</param>
    void ZoomAndCenter(bool full = false);
}
