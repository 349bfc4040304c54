/*
 * Broadcasts a playback rate as a float Value. The value is passed through unchanged, with no
 * range check in this class.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class PlaybackRateMessage : ValueChangedMessage<float>
{
    #region Private Methods

    private PlaybackRateMessage(float playbackRate) 
       : base(playbackRate)
    {
    }
    #endregion

    #region Public Methods

    public static PlaybackRateMessage Create(float playbackRate)
    {
        return new PlaybackRateMessage(playbackRate);
    }
    #endregion
}
