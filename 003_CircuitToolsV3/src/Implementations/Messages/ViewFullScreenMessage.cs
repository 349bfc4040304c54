using CircuitToolsV3.Implementations.Enums;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class ViewFullScreenMessage : ValueChangedMessage<(Views view, bool fullscreen)>
{
    private ViewFullScreenMessage((Views view, bool fullscreen) value) : base(value)
    {
    }

    public static ViewFullScreenMessage Create(Views view, bool fullScreen)
    {
        return new((view, fullScreen));
    }
}
