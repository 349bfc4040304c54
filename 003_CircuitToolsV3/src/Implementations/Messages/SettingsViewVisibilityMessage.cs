using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages
{
    public class SettingsViewVisibilityMessage : ValueChangedMessage<bool>
    {
        private SettingsViewVisibilityMessage(bool makeSettingsViewVisible)
            : base(makeSettingsViewVisible)
        {
        }

        /// <summary>
        /// Creates a new <see cref="SettingsViewVisibilityMessage"/> with the input value.
        /// </summary>
        /// <param name="makeSettingsViewVisible">Whether to make settings view visible</param>
        /// <returns>A new <see cref="SettingsViewVisibilityMessage"/> instance indicating whether the settings view should be visible</returns>
        public static SettingsViewVisibilityMessage Create(bool makeSettingsViewVisible)
        {
            return new SettingsViewVisibilityMessage(makeSettingsViewVisible);
        }
    }
}
