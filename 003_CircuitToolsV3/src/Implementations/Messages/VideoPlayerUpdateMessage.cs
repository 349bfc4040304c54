/*
 * Carries a video player view model as Value, as the reference the sender passed; only Create
 * builds instances.
 */
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class VideoPlayerUpdateMessage : ValueChangedMessage<IVideoPlayerViewModel>
{
    private VideoPlayerUpdateMessage(IVideoPlayerViewModel value) : base(value)
    {
    }

    public static VideoPlayerUpdateMessage Create(IVideoPlayerViewModel value)
    {
        return new (value);
    }
}
