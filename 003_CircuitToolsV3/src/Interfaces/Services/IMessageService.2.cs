/*
 * Acts as a central message recipient. Through CommunityToolkit.Mvvm's IRecipient<T>, it declares
 * a Receive handler for each listed message type. These cover channel selection, circuits, files,
 * laps, video players, sessions, sectors, split points, dialogue settings, progress and view
 * state. It also inherits Initialize from IInitializeService. Its only other member is the
 * read-only IsExportingSessionVideo flag.
 */
using Melmevo.Licensing.WPF;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Implementations.ViewModels;
using CircuitToolsV3.Interfaces.ViewModels;
using CircuitToolsV3.Implementations.Views;
using CommunityToolkit.Mvvm.Messaging;

namespace CircuitToolsV3.Interfaces.Services;

/// <summary>
/// Each IRecipient&lt;T&gt; adds one Receive(T) method, so adding a message type here requires a
/// matching handler in every implementer. A messenger's RegisterAll can register all of these
/// handlers in one call.
/// </summary>
public interface IMessageService : IInitializeService,
    IRecipient<ChannelSelectedMessage>,
    IRecipient<ChannelsSelectionMessage>,
    IRecipient<ResetRequestMessage>,
    IRecipient<CircuitChangedMessage>,
    IRecipient<StepChangeMessage>,
    IRecipient<SyncTokenMessage>,
    IRecipient<LibraryRefreshMessage>,
    IRecipient<LoadFileMessage>,
    IRecipient<SaveFileMessage>,
    IRecipient<LapKeyMessage>,
    IRecipient<WindowLayoutMessage>,
    IRecipient<LapTimeEditMessage>,
    IRecipient<FolderPathMessage>,
    IRecipient<VideoPlayerMessage>,
    IRecipient<FileOpenRequestMessage>,
    IRecipient<SessionSelectedMessage>,
    IRecipient<ToggleRequestMessage>,
    IRecipient<VideoPlayerChangedMessage>,
    IRecipient<LapListRequestMessage>,
    IRecipient<LapChangedMessage>,
    IRecipient<VideoPlayerUpdateMessage>,
    IRecipient<SortDescriptionRequestMessage>,
    IRecipient<ResetReferenceLapMessage>,
    IRecipient<SessionModelChangedMessage>,
    IRecipient<VboOpenDialogueSettingsMessage>,
    IRecipient<NullableBoolChangedMessage>,
    IRecipient<SectorClearMessage>,
    IRecipient<RefreshSignalMessage>,
    IRecipient<SessionViewModelChangedMessage>,
    IRecipient<SessionModeChangedMessage>,
    IRecipient<CancelSignalMessage>,
    IRecipient<SplitPointMessage>,
    IRecipient<RegionChangeMessage>,
    IRecipient<SectorGenerationModeMessage>,
    IRecipient<SplitPointsRequestMessage>,
    IRecipient<FlagChangedMessage2>,
    IRecipient<SessionViewMessage>,
    IRecipient<SettingsVisibilityMessage>,
    IRecipient<SplitPointListMessage>,
    IRecipient<CircuitVboxTypeMessage>,
    IRecipient<VboOpenDialogSettingsRequest>,
    IRecipient<ProgressStatusMessage>,
    IRecipient<ViewFullScreenMessage>,
    IRecipient<ViewDisplayStateMessage>
{
    /// <summary>
    /// Exporting a session can include one or more videos. During that period, any attempt by the user to close the app should be vetoed.
    /// </summary>
    bool IsExportingSessionVideo { get; }
}
