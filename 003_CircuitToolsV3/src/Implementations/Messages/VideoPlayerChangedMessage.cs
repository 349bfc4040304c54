/*
 * Carries a video player view model as Value, as the reference the sender passed. The class is
 * excluded from code coverage, and only Create builds instances.
 */
using System.Diagnostics.CodeAnalysis;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

[ExcludeFromCodeCoverage]
public class VideoPlayerChangedMessage : ValueChangedMessage<IVideoPlayerViewModel>
{
    private VideoPlayerChangedMessage(IVideoPlayerViewModel value) : base(value)
    {
           
    }

    public static VideoPlayerChangedMessage Create(IVideoPlayerViewModel iVideoPlayerViewModel)
    {
        return new(iVideoPlayerViewModel);
    }
}
