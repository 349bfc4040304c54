/*
 * Carries an IVideoPlayerViewModel as its Value together with a WPF FrameworkElement in Control,
 * so a receiver gets both the view model and the element in one message. The class is excluded
 * from code coverage.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

[ExcludeFromCodeCoverage]
public class VideoPlayerMessage : ValueChangedMessage<IVideoPlayerViewModel> {
    private VideoPlayerMessage(IVideoPlayerViewModel value, FrameworkElement control) : base(value) {
        Control = control;
    }

    public FrameworkElement Control { get; }

    public static VideoPlayerMessage Create(IVideoPlayerViewModel iVideoPlayerViewModel, FrameworkElement control) => new(iVideoPlayerViewModel, control);
}
