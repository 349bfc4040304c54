/*
 * Declares the application's central message handler. For each message type listed,
 * CommunityToolkit.Mvvm's IRecipient<T> requires a Receive method. Once an implementation is
 * registered with a messenger, notes saves, settings changes, session, lap and circuit selection,
 * corner assignment and labelling, reference-point nudges, device disconnection, report display,
 * reset and application-closing messages all arrive at this one object. It also inherits
 * IInitializeService. The interface exposes only one member beyond message handling: a read-only
 * export flag that other code can query.
 */
using CircuitToolsV3.Implementations.Messages;

namespace CircuitToolsV3.Interfaces.Services
{
    /// <summary>
    /// Provides message-related information to the consuming code
    /// </summary>
    public interface IMessageService :
      IInitializeService,
      CommunityToolkit.Mvvm.Messaging.IRecipient<NotesSavedMessage>,
      CommunityToolkit.Mvvm.Messaging.IRecipient<SettingsModelChangedUpdateMapStylesMessage>,
      CommunityToolkit.Mvvm.Messaging.IRecipient<SettingsModelChangedMessage>,
      CommunityToolkit.Mvvm.Messaging.IRecipient<SettingsModelChangedUpdateDevicesMessage>,
      CommunityToolkit.Mvvm.Messaging.IRecipient<SettingsModelChangedPopulateChannelsMessage>,
      CommunityToolkit.Mvvm.Messaging.IRecipient<ShowCircuitUpdateMessage>,
      CommunityToolkit.Mvvm.Messaging.IRecipient<ShowCircuitInfoMessage>,
      CommunityToolkit.Mvvm.Messaging.IRecipient<SelectedSessionChangedMessage>,
      CommunityToolkit.Mvvm.Messaging.IRecipient<SelectedLapChangedMessage>,
      CommunityToolkit.Mvvm.Messaging.IRecipient<CircuitToolsV3.Implementations.Messages.SelectedLapChangedWithKeyMessage>,
      CommunityToolkit.Mvvm.Messaging.IRecipient<AssignCornerMessage>,
      CommunityToolkit.Mvvm.Messaging.IRecipient<UnassignCornerMessage>,
      CommunityToolkit.Mvvm.Messaging.IRecipient<AssignCornerLabelMessage>,
      CommunityToolkit.Mvvm.Messaging.IRecipient<ClearCornerLabelMessage>,
      CommunityToolkit.Mvvm.Messaging.IRecipient<NudgeReferencePointMessage>,
      CommunityToolkit.Mvvm.Messaging.IRecipient<DisconnectDevicesMessage>,
      CommunityToolkit.Mvvm.Messaging.IRecipient<SettingsChangedMapHereMessage>,
      CommunityToolkit.Mvvm.Messaging.IRecipient<LoadCircuitLibraryMessage>,
      CommunityToolkit.Mvvm.Messaging.IRecipient<SettingsChangedExportGpsChannelsMessage>,
      CommunityToolkit.Mvvm.Messaging.IRecipient<CircuitToolsV3.Implementations.Views.ResetReferenceLapMessage>,
      CommunityToolkit.Mvvm.Messaging.IRecipient<SwitchMetaTabMessage>,
      CommunityToolkit.Mvvm.Messaging.IRecipient<ClosingApplicationMessage>,
      CommunityToolkit.Mvvm.Messaging.IRecipient<HandleChoiceToApplySessionDataMessage>,
      CommunityToolkit.Mvvm.Messaging.IRecipient<ResetAllMessage>,
      CommunityToolkit.Mvvm.Messaging.IRecipient<CapturingMessage>,
      CommunityToolkit.Mvvm.Messaging.IRecipient<SetInDatabaseMessage>,
      CommunityToolkit.Mvvm.Messaging.IRecipient<SelectedCircuitChangedMessage>,
      CommunityToolkit.Mvvm.Messaging.IRecipient<FinishedParseOfFilesMessage>,
      CommunityToolkit.Mvvm.Messaging.IRecipient<DetermineInitialReferenceLapMessage>,
      CommunityToolkit.Mvvm.Messaging.IRecipient<ViewChangedMessage>,
      CommunityToolkit.Mvvm.Messaging.IRecipient<EditorExtendRightPanelMessage>,
      CommunityToolkit.Mvvm.Messaging.IRecipient<EditorChangedMessage>,
      CommunityToolkit.Mvvm.Messaging.IRecipient<SessionParsingFinishedMessage>,
      CommunityToolkit.Mvvm.Messaging.IRecipient<NoCircuitFoundForSessionMessage>,
      CommunityToolkit.Mvvm.Messaging.IRecipient<CircuitImagesChangedMessage>,
      CommunityToolkit.Mvvm.Messaging.IRecipient<ShowReportDocumentsMessage>,
      CommunityToolkit.Mvvm.Messaging.IRecipient<ShowReportSettingsMessage>,
      CommunityToolkit.Mvvm.Messaging.IRecipient<ReportSettingsChangedMessage>
    {
        // Read-only to consumers, so only the implementation changes it. Callers can check it and
        // learn whether a session video export is under way before acting on state that the export
        // might use.
        bool IsExportingSessionVideo { get; }
    }
}
