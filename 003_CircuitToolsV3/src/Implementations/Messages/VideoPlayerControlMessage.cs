/*
 * Sends a video player view model together with a WPF element, and is excluded from code coverage.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

#region VideoPlayerControlMessage

[ExcludeFromCodeCoverage]
public class VideoPlayerControlMessage : ValueChangedMessage<IVideoPlayerViewModel>
{
    /// <summary>
    /// Carried beside Value so recipients get both the view model and the element in one message;
    /// it is set once in the constructor and never changes.
    /// </summary>
    public FrameworkElement Control { get; }

    #region Private Methods

    private VideoPlayerControlMessage(IVideoPlayerViewModel value, FrameworkElement control)
        : base(value)
    {
        Control = control;
    }
    #endregion

    #region Public Methods
    public static VideoPlayerControlMessage Create(IVideoPlayerViewModel iVideoPlayerViewModel, FrameworkElement control)
    {
        return new VideoPlayerControlMessage(iVideoPlayerViewModel, control);
    }
    #endregion
}

#endregion
