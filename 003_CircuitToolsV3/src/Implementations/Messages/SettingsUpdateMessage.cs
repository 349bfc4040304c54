using System.Collections.Generic;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages
{
    /// <summary>
    /// Represents a message carrying a dictionary of values and an enabled flag
    /// </summary>
    public class SettingsUpdateMessage : ValueChangedMessage<(Dictionary<string, string> vboxTypes, bool Enabled)>
    {
        private SettingsUpdateMessage(Dictionary<string, string> values, bool enabled)
            : base((values, enabled))
        {
        }

        /// <summary>
        /// Creates a new <see cref="SettingsUpdateMessage"/> with the input dictionary
        /// </summary>
        /// <param name="values">The values dictionary</param>
        /// <param name="enabled">Whether the values should be enabled or not</param>
        /// <returns>A new <see cref="SettingsUpdateMessage"/> instance.</returns>
        public static SettingsUpdateMessage Create(Dictionary<string, string> values, bool enabled)
        {
            return new SettingsUpdateMessage(values, enabled);
        }
    }
}
