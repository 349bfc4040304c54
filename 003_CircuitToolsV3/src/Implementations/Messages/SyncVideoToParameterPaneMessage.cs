/*
 * Broadcasts a video player view model as Value, passing the reference through unchanged. The
 * private constructor leaves Create as the only way to build the message.
 */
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
