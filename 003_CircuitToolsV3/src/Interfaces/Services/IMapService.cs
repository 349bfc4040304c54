/*
 * Drives the map: it adds and removes laps, clears, applies settings, and refreshes or redraws
 * with optional zoom-and-centre. It also selects a sector, moves the cursor from player time, and
 * finds a map point by sample index or a split point by cursor value. It responds to seven message
 * types as well as to Initialize.
 */
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Implementations.Models;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.Messaging;
using Melmevo.DataSource;

namespace CircuitToolsV3.Interfaces.Services;
public interface IMapService : IInitializeService
{
    void AddLapToMap(ILapModel iLapModel, ILapViewModel iLapViewModel);
    void ClearMap(bool fullReset = true);
    void ApplySettings();
    Task RefreshMapAsync();
    Task RedrawMapAsync(bool zoomAndCentre);
    void SelectSector(int sectorNumber);
    Task SetControllingPlayerCursorPositionAsync(decimal elapsedSeconds);    
    void RemoveLapFromMap(string key);   
    MapDataPoint? GetLocation(int originalPositionIndex);   
    SplitPoint? GetSplitPoint(double cursorValue, SplitType? splitType = null, string? splitName = null);   
    void ZoomAndCenter(bool full = false);
}
