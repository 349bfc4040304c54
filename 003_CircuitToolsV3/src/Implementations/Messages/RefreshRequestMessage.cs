namespace CircuitToolsV3.Implementations.Messages
{
    /// <summary>
    ///     Represents a message that has no content
    /// </summary>
    public class RefreshRequestMessage
    {
        private RefreshRequestMessage()
        {
        }

        /// <summary>
        ///     Creates a new <see cref="RefreshRequestMessage"/> with no value
        /// </summary>
        /// <returns>A new <see cref="RefreshRequestMessage"/> instance.</returns>
        public static RefreshRequestMessage Create()
        {
            return new RefreshRequestMessage();
        }
    }
}
