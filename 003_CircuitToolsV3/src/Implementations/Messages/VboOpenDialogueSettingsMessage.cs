/*
 * Carries an open-dialogue settings object as Value; receivers get the reference the sender
 * passed, and only Create builds instances.
 */
using CircuitToolsV3.Interfaces.Models;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class VboOpenDialogueSettingsMessage : ValueChangedMessage<IVboOpenDialogueSettings>
{
    private VboOpenDialogueSettingsMessage(IVboOpenDialogueSettings settings) : base(settings)
    {
    }

    public static VboOpenDialogueSettingsMessage Create(IVboOpenDialogueSettings settings)
    {
        return new(settings);
    }
}
