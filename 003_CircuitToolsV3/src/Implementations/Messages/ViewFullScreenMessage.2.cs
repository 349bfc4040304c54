using CircuitToolsV3.Implementations.Enums;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages
{
    public class ViewFullScreenMessage : ValueChangedMessage<(Views view, bool fullscreen)>
    {
        private ViewFullScreenMessage((Views view, bool fullscreen) value)
            : base(value)
        {
        }

        /// <summary>
        /// Creates a new <see cref="ViewFullScreenMessage"/> with the input tuple
        /// </summary>
        /// <param name="view">A view</param>
        /// <param name="fullScreen">Whether the view is full screen</param>
        /// <returns>A new <see cref="ViewFullScreenMessage"/> instance.</returns>
        public static ViewFullScreenMessage Create(Views view, bool fullScreen)
        {
            return new ViewFullScreenMessage((view, fullScreen));
        }
    }
}
