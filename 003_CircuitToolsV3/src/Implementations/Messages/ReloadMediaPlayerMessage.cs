/*
 * Written for this project: sent by VideoPlayerViewModel when its media player asks for a restart; it carries the player view model to reload.
 */
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class ReloadMediaPlayerMessage : ValueChangedMessage<IVideoPlayerViewModel>
{
    private ReloadMediaPlayerMessage(IVideoPlayerViewModel iVideoPlayerViewModel) : base(iVideoPlayerViewModel)
    {
    }

    public static ReloadMediaPlayerMessage Create(IVideoPlayerViewModel iVideoPlayerViewModel)
    {
        return new(iVideoPlayerViewModel);
    }
}
