using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages
{
    /// <summary>
    /// Represents a message indicating a flag has changed to a certain value
    /// </summary>
    public class FlagChangedMessage : ValueChangedMessage<bool>
    {
        private FlagChangedMessage(bool value)
            : base(value)
        {
        }

        /// <summary>
        /// Creates a new <see cref="FlagChangedMessage"/> with the input boolean
        /// </summary>
        /// <param name="value">The new flag value</param>
        /// <returns>A new <see cref="FlagChangedMessage"/> instance carrying the flag value.</returns>
        public static FlagChangedMessage Create(bool value)
        {
            return new FlagChangedMessage(value);
        }
    }
}
