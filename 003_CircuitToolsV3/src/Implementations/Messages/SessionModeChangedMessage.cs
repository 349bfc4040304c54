/*
 * Carries a SessionMode as Value, passed through unchanged; the private constructor leaves Create
 * as the only way to build instances.
 */
using CircuitToolsV3.Implementations.Enums;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class SessionModeChangedMessage : ValueChangedMessage<SessionMode>
{
    private SessionModeChangedMessage(SessionMode sessionMode) : base(sessionMode)
    {
    }

    public static SessionModeChangedMessage Create(SessionMode sessionMode)
    {
        return new(sessionMode);
    }
}
