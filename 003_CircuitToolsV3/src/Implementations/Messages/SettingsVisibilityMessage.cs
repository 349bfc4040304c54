/*
 * Carries a bool Value saying whether the settings view should be made visible; only Create builds
 * instances.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class SettingsVisibilityMessage : ValueChangedMessage<bool>
{
    private SettingsVisibilityMessage(bool makeSettingsViewVisible) : base(makeSettingsViewVisible)
    {
    }

    public static SettingsVisibilityMessage Create(bool makeSettingsViewVisible)
    {
        return new(makeSettingsViewVisible);
    }   
}
