/*
 * Carries a view, a nullable display state and a fullscreen flag as one tuple Value. The
 * two-argument Create always sets fullscreen to false; the three-argument overload passes it
 * through.
 */
using CircuitToolsV3.Implementations.Enums;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class ViewDisplayStateMessage : ValueChangedMessage<(Enums.Views view, bool? displayState, bool fullscreen)>
{
    /// <summary>
    /// A null displayState passes through as it is; nothing here replaces it with a default.
    /// </summary>
    public static ViewDisplayStateMessage Create(Enums.Views view, bool? displayState)
    {
        return new((view, displayState, false));
    }
    public static ViewDisplayStateMessage Create(Enums.Views view, bool? displayState, bool fullscreen)
    {
        return new((view, displayState, fullscreen));
    }

    private ViewDisplayStateMessage((Enums.Views view, bool? displayState, bool fullscreen) value) : base(value)
    {
        
    }
}
