/*
 * Carries a window's top, left, width, height and WindowState, plus serialized-container and
 * view-state strings, packed into one named tuple Value. Create takes these seven parts in the
 * same order as the tuple fields.
 */
using System.Windows;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class WindowLayoutMessage : ValueChangedMessage<(double Top, double Left, double Width, double Height, WindowState WindowState, string SerializedContainers, string ViewState)> {
    private WindowLayoutMessage((double Top, double Left, double Width, double Height, WindowState WindowState, string SerializedContainers, string ViewState) windowSettings) : base(windowSettings) {
    }

    public static WindowLayoutMessage Create(double top, double left, double width, double height, WindowState windowState, string serializedContainers, string viewState) => new((top, left, width, height, windowState, serializedContainers, viewState));
}
