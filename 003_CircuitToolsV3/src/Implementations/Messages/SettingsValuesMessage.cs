/*
 * Carries a string-to-string settings dictionary and an enabled flag as one tuple Value, with
 * named fields Values and Enabled; only Create builds instances.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class SettingsValuesMessage : ValueChangedMessage<(Dictionary<string, string> Values, bool Enabled)>
{
    private SettingsValuesMessage(Dictionary<string, string> values, bool enabled)
        : base((values, enabled))
    {
    }

    public static SettingsValuesMessage Create(Dictionary<string, string> values, bool enabled)
    {
        return new(values, enabled);
    }
}
