using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages
{
    /// <summary>
    /// Represents a message indicating a change of value of an object
    /// </summary>
    public class ObjectSignalMessage : ValueChangedMessage<object>
    {
        private ObjectSignalMessage(object value)
            : base(value)
        {
        }

        /// <summary>
        /// Creates a new <see cref="ObjectSignalMessage"/> carrying a new object instance
        /// </summary>
        /// <returns>A new <see cref="ObjectSignalMessage"/> instance.</returns>
        public static ObjectSignalMessage Create()
        {
            return new ObjectSignalMessage(new object());
        }
    }
}
