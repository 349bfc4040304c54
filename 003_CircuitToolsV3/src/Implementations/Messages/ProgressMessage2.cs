using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages
{
    /// <summary>
    /// Represents a message containing progress parameters
    /// </summary>
    public class ProgressMessage2 : ValueChangedMessage<(string text, int current, int maximum)>
    {
        private ProgressMessage2((string text, int current, int maximum) progress)
        : base(progress)
        {
        }

        /// <summary>
        /// Creates a new <see cref="ProgressMessage2"/> with the input values
        /// </summary>
        /// <param name="text">The display text</param>
        /// <param name="current">The current progress value</param>
        /// <param name="maximum">The maximum progress value</param>
        /// <returns>A new <see cref="ProgressMessage2"/> instance.</returns>
        public static ProgressMessage2 Create(string text, int current, int maximum)
        {
            return new ProgressMessage2((text, current, maximum));
        }
    }
}
