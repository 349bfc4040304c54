using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages
{
    /// <summary>
    /// Represents a message indicating a change in boolean value.
    /// </summary>
    public class PlaybackStateMessage : ValueChangedMessage<bool>
    {
        private PlaybackStateMessage(bool state)
            : base(state)
        {
        }

        /// <summary>
        /// Creates a new <see cref="PlaybackStateMessage"/> with the input value.
        /// </summary>
        /// <param name="state">The state.</param>
        /// <returns>A new <see cref="PlaybackStateMessage"/> instance carrying the state.</returns>
        public static PlaybackStateMessage Create(bool state)
        {
            return new PlaybackStateMessage(state);
        }
    }
}
