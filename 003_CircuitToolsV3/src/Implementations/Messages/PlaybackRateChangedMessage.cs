/*
 * Carries a playback rate as a float Value; nothing here checks its range, so zero or negative
 * rates pass through.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class PlaybackRateChangedMessage : ValueChangedMessage<float>
{
    private PlaybackRateChangedMessage(float value) : base(value)
    {
    }

    public static PlaybackRateChangedMessage Create(float playbackRate)
    {
        return new(playbackRate);
    }
}
