/*
 * Carries a view and a fullscreen flag together as one tuple Value, which Create builds in that
 * order.
 */
using CircuitToolsV3.Implementations.Enums;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class ViewFullScreenMessage : ValueChangedMessage<(Enums.Views view, bool fullscreen)>
{
    private ViewFullScreenMessage((Enums.Views view, bool fullscreen) value) : base(value)
    {
    }

    public static ViewFullScreenMessage Create(Enums.Views view, bool fullScreen)
    {
        return new((view, fullScreen));
    }
}
