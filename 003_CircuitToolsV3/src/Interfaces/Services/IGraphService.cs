/*
 * Drives the graph: it adds and removes laps, sessions and channels, builds each lap's data points
 * against an axis channel, and moves the cursor and legend from player time. It also colours laps
 * and keeps the sector bar and its regions. It responds to eight message types, including
 * ZoomLevelChangedMessage, as well as to Initialize.
 */
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.Messaging;
using Melmevo.Charts;
using Melmevo.DataSource;
using System.Windows;
using System.Windows.Controls;

namespace CircuitToolsV3.Interfaces.Services;
public interface IGraphService : IInitializeService
{
    void AddLapToGraph(ILapModel iLapModel);
    void RemoveLapFromGraph(string key);
    void RemoveAllLapsFromGraph();
    void AddOrRemoveGraphChannel(IChannelWrapper channelWrapper);
    internal void AddRemoveChannel(IChannelWrapper channelWrapper);
    /// <summary>
    /// Returns the channel it used together with the data points; channelType defaults to Standard
    /// when not given.
    /// </summary>
    internal (MelmevoChannel randomChannel, List<DataPoint> dataPoints) GenerateAlignmentDataPoints(ILapModel iLapModel, MelmevoChannel melmevoChannel, List<double> axisChannel, GraphMode graphMode, bool isReferenceLap, ChannelTypes channelType = ChannelTypes.Standard);
    Task SetGraphLegendForGraphCursorValue();
    Task SetControllingPlayerCursorPosition(decimal elapsedSeconds);
    string GetSpeedOverlayText(string lapKey, decimal elapsedSeconds);
    void ApplyLapColoursToGraph(List<ILapViewModel> selectedLaps);
    void SetAvailableChannels();
    void RemoveOrphanedGraphChannels();
    void AddChannelToGraph(MelmevoChannel melmevoChannel, ChannelTypes channelType);
    void RemoveChannelFromGraph(MelmevoChannel melmevoChannel, ChannelTypes channelType);
    void UpdateChannelMetadataName(MelmevoChannel melmevoChannel, ChannelTypes channelType, string newName);
    void RefreshDataSeries(List<DataSeriesProperties>? existingAssignments = null);
    /// <summary>
    /// Begin and Restore are a pair: callers wrap a change of reference lap between them so the
    /// cursor position carries across it.
    /// </summary>
    void BeginPreserveCursorAcrossReferenceChange();
    void RestorePreservedCursorAcrossReferenceChange();
    void EnsureXAxisValueDisplayed();
    void RemoveSession(string sessionKey);
    void ClearChannelsAndGraph();
    /// <summary>
    /// GenerateRegionItem is the only asynchronous sector-bar member; the others run synchronously.
    /// </summary>
    Task GenerateRegionItem(ISectorBarItem iSectorBarItem);
    void GenerateSectorBarItems();
    void UpdateSectorBar();
    void UpdateSectorBarItems();
    Region? GetSelectedSectorBarRegion();
    void ResetSectorBar();
    void ApplyChannelSelectionFromSettings();
    void SelectDefaultGraphChannels();
    void UpdateGraphChannelSelectionState();
    Task EnsureCursorInView();
}
