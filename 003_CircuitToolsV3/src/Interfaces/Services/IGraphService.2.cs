using Melmevo.Charts;
using Melmevo.DataSource;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.Messaging;
using System.Collections.Generic;
using System.Threading.Tasks;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Interfaces.Classes;

namespace CircuitToolsV3.Interfaces.Services;

public interface IGraphService : IInitializeService,
    IRecipient<SyncTokenMessage>,
    IRecipient<SelectedIndexMessage>,
    IRecipient<ApplyChangesMessage>,
    IRecipient<CloseRequestMessage>,
    IRecipient<VideoPlayerChangedMessage>,
    IRecipient<BareSignalMessage>,
    IRecipient<CursorUpdateMessage>,
    IRecipient<ZoomLevelChangedMessage>
{
    /// <summary>
    /// Takes an ILapModel and adds it to the graph depending on which mode is selected in the settings.
    /// Use the DataService to convert between x-axis distance index and time index.
    /// </summary>
    /// <param name="iLapModel">The ILapModel to add to the graph</param>
    void AddLapToGraph(ILapModel iLapModel);

    /// <summary>
    /// Takes a Key and removes all points referring to the lap.
    /// </summary>
    /// <param name="key">The Key to remove from the graph</param>
    void RemoveLapFromGraph(string key);

    /// <summary>
    /// Removes all points from the graph
    /// </summary>
    void RemoveAllLapsFromGraph();

    /// <summary>
    /// Adds or removes a channel depending on the current selection
    /// </summary>
    /// <param name="channelWrapper">A wrapper for the channel which suits our needs. Includes source data in GraphGeneratedFrom</param>
    void AddOrRemoveGraphChannel(IChannelWrapper channelWrapper);

    /// <summary>
    /// Called to add or remove a channel. 
    /// With multiple sessions, the channel names are unique so it
    /// is possible to remove or add a channel independently from a the source data
    /// </summary>
    /// <param name="channelWrapper">A wrapper for the channel which suits our needs. Includes source data in GraphGeneratedFrom</param>
    internal void AddRemoveChannel(IChannelWrapper channelWrapper);

    /// <summary>
    /// Generates a list of DataPoints for a lap/session, channel and distance/time axis channel
    /// The points are generated with an RDP filter
    /// </summary>
    /// <param name="iLapModel">The lap/session to create points for</param>
    /// <param name="melmevoChannel">The channel</param>
    /// <param name="axisChannel">The distance/time axis channel</param>
    /// <param name="graphMode">Whether the graph mode is time or distance</param>
    /// <param name="isReferenceLap">Whether the lap is part of the ideal lap/reference lap (custom lap)</param>
    /// <param name="channelType">The type of channel</param>
    internal (MelmevoChannel, List<DataPoint>) GenerateAlignmentDataPoints(ILapModel iLapModel, MelmevoChannel melmevoChannel,
        List<double> axisChannel, GraphMode graphMode, bool isReferenceLap, ChannelTypes channelType = ChannelTypes.Standard);

    /// <summary>
    /// When the graph cursor moves, the legend text values need to also get updated.
    /// </summary>
    Task SetGraphLegendForGraphCursorValue();

    /// <summary>
    /// Given the currently selected player, this method will get the players index and set the graph cursor
    /// to a matching position/time/distance.
    /// </summary>
    Task SetControllingPlayerCursorPosition(decimal elapsedSeconds);

    /// <summary>
    /// Lap colour mode highlights laps in a color according to their colour property
    /// </summary>
    /// <param name="selectedLaps">Use the selected to narrow it down to laps we know we are interested in colouring.</param>
    void ApplyLapColoursToGraph(List<ILapViewModel> selectedLaps);

    /// <summary>
    /// Sets the available channels
    /// </summary>
    void SetAvailableChannels();

    /// <summary>
    /// Removes graph channels that did not come from a VBO File.
    /// Orphaned channels can occur due to opening a session without loading
    /// maths channels and configuring the library
    /// </summary>
    void RemoveOrphanedGraphChannels();

    /// <summary>
    /// Adds a specific channel to the graph.
    /// Use for dynamic maths channels (e.g. recovered channels) that are not
    /// present in ParsedData.Channels and thus not found by AddRemoveChannel.
    /// </summary>
    /// <param name="melmevoChannel">The channel to add to the graph</param>
    /// <param name="channelType">The type of channel</param>
    void AddChannelToGraph(MelmevoChannel melmevoChannel, ChannelTypes channelType);

    /// <summary>
    /// Removes a specific channel from the graph by name and removes it from selection.
    /// </summary>
    /// <param name="melmevoChannel">The channel to remove from the graph</param>
    /// <param name="channelType">The type of channel</param>
    void RemoveChannelFromGraph(MelmevoChannel melmevoChannel, ChannelTypes channelType);

    void RefreshDataSeries(List<DataSeriesProperties> existingAssignments = null);

    /// <summary>
    /// Completely removes all DataSeries with the given session key.
    /// </summary>
    void RemoveSession(string sessionKey);

    /// <summary>
    /// Clear all lists, Graphmodel.DataSeries grouped by version.No, and all visible DataSeries and GraphChannelSelectionViewModel.GraphViewModels.
    /// Called from CompareViewModel.UnloadAllFiles
    /// </summary>
    void ClearChannelsAndGraph();

    Task GenerateRegionItem(ISectorBarItem iSectorBarItem);
    void GenerateSectorBarItems();
    void UpdateSectorBar();
    void UpdateSectorBarItems();
    Region GetSelectedSectorBarRegion();

    void ResetSectorBar();

    /// <summary>
    /// Applies channel selection but using settings only - no initializing other services is required so safe to
    /// call before calling Initialize
    /// </summary>
    public void ApplyChannelSelectionFromSettings();

    /// <summary>
    /// Selects default channels based on channel mappings configuration
    /// </summary>
    public void SelectDefaultGraphChannels();

    void UpdateGraphChannelSelectionState();

    /// <summary>
    /// When free-roll zooming, ensures the cursor is visible within the view.
    /// If the cursor is outside the current view, moves the view to centre on the cursor.
    /// </summary>
    Task EnsureCursorInView();
}
