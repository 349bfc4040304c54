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
      IInitializeService
    {
        // Read-only to consumers, so only the implementation changes it. Callers can check it and
        // learn whether a session video export is under way before acting on state that the export
        // might use.
        bool IsExportingSessionVideo { get; }
    }
}
