using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.Messaging.Messages;
using CircuitToolsV3.Interfaces.ViewModels;

namespace CircuitToolsV3.Implementations.Messages;

public class VideoPlayerViewModelMessage : ValueChangedMessage<IVideoPlayerViewModel>
{
    #region Public Methods

    private VideoPlayerViewModelMessage(IVideoPlayerViewModel value) 
       : base(value)
    {
    }

    public static VideoPlayerViewModelMessage Create(IVideoPlayerViewModel value)
    {
        return new VideoPlayerViewModelMessage(value);
    }
    #endregion
}

[ExcludeFromCodeCoverage]
public class VideoPlayerMessage : ValueChangedMessage<IVideoPlayerViewModel>
{
    #region Public Methods

    private VideoPlayerMessage(IVideoPlayerViewModel value) 
       : base(value)
    {
    }

    public static VideoPlayerMessage Create(IVideoPlayerViewModel iVideoPlayerViewModel)
    {
        return new VideoPlayerMessage(iVideoPlayerViewModel);
    }
    #endregion
}
