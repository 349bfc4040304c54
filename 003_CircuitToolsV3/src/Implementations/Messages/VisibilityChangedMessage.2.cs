using CommunityToolkit.Mvvm.Messaging.Messages;
using System.Windows;

namespace CircuitToolsV3.Implementations.Messages
{
    public class VisibilityChangedMessage : ValueChangedMessage<Visibility>
    {
        private VisibilityChangedMessage(Visibility visibility)
            : base(visibility)
        {
        }

        /// <summary>
        /// Creates a new <see cref="VisibilityChangedMessage"/> with the input value.
        /// </summary>
        /// <param name="visibility">The <see cref="Visibility"/> to set</param>
        /// <returns>A new <see cref="VisibilityChangedMessage"/> instance containing the visibility to set to.</returns>
        public static VisibilityChangedMessage Create(Visibility visibility)
        {
            return new VisibilityChangedMessage(visibility);
        }
    }
}
