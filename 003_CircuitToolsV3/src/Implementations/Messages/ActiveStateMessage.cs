using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages
{
    /// <summary>
    /// Represents a message carrying a boolean state.
    /// </summary>
    public class ActiveStateMessage : ValueChangedMessage<bool>
    {
        private ActiveStateMessage(bool state)
            : base(state)
        {
        }

        /// <summary>
        /// Creates a new <see cref="ActiveStateMessage"/> with the input value.
        /// </summary>
        /// <param name="state">The state.</param>
        /// <returns>A new <see cref="ActiveStateMessage"/> instance carrying the state.</returns>
        public static ActiveStateMessage Create(bool state)
        {
            return new ActiveStateMessage(state);
        }
    }
}
