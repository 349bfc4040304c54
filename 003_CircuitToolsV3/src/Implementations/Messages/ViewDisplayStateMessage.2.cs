using CircuitToolsV3.Implementations.Enums;
using CommunityToolkit.Mvvm.Messaging.Messages;
using Views = CircuitToolsV3.Implementations.Enums.Views;

namespace CircuitToolsV3.Implementations.Messages
{
    /// <summary>
    /// Represents a message to notify the display state of a view
    /// </summary>
    public class ViewDisplayStateMessage : ValueChangedMessage<(Views view, bool? displayState, bool fullscreen)>
    {
        private ViewDisplayStateMessage((Views view, bool? displayState, bool fullscreen) value)
            : base(value)
        {
        }

        /// <summary>
        /// Creates a new <see cref="ViewDisplayStateMessage"/> with the input tuple
        /// </summary>
        /// <param name="view">A view</param>
        /// <param name="displayState">Show or hide a view or toggle displaystate</param>
        /// <returns>A new <see cref="ViewDisplayStateMessage"/> instance.</returns>
        public static ViewDisplayStateMessage Create(Views view, bool? displayState)
        {
            return new ViewDisplayStateMessage((view, displayState, false));
        }

        public static ViewDisplayStateMessage Create(Views view, bool? displayState, bool fullscreen)
        {
            return new ViewDisplayStateMessage((view, displayState, fullscreen));
        }
    }
}
