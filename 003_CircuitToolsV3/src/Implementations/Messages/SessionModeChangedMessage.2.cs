using CircuitToolsV3.Implementations.Enums;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages
{
    /// <summary>
    /// Represents a message indicating a change in the session mode value.
    /// </summary>
    public class SessionModeChangedMessage : ValueChangedMessage<SessionMode>
    {
        private SessionModeChangedMessage(SessionMode sessionMode)
            : base(sessionMode)
        {
        }

        /// <summary>
        /// Creates a new <see cref="SessionModeChangedMessage"/> with the input value.
        /// </summary>
        /// <param name="sessionMode">The desired session mode value to indicate mode has changed to.</param>
        /// <returns>A new <see cref="SessionModeChangedMessage"/> instance indicating the session mode has changed value.</returns>
        public static SessionModeChangedMessage Create(SessionMode sessionMode)
        {
            return new SessionModeChangedMessage(sessionMode);
        }
    }
}
