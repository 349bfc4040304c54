// Plain stand-in written for this project: the media element's state, options and event data.
namespace Unosquare.FFME.Common;

public enum MediaPlaybackState
{
    Close,
    Play,
    Pause,
    Stop,
    Manual,
}

public class MediaOptions
{
    /// <summary>Decoder settings by name, as passed to the decoder.</summary>
    public Dictionary<string, string> DecoderParams { get; } = new();

    public string VideoFilter { get; set; } = string.Empty;

    /// <summary>The video stream being opened; this stand-in opens none.</summary>
    public StreamInfo? VideoStream { get; set; }

    /// <summary>The device chosen to decode the video stream, or null to decode in software.</summary>
    public HardwareDeviceInfo? VideoHardwareDevice { get; set; }
}

public class StreamInfo
{
    /// <summary>The devices that can decode this stream.</summary>
    public List<HardwareDeviceInfo> HardwareDevices { get; } = new();
}

public class HardwareDeviceInfo
{
}

public class MediaOpeningEventArgs : EventArgs
{
    public MediaOpeningEventArgs(MediaOptions options)
    {
        Options = options;
    }

    public MediaOptions Options { get; }
}

public class MediaStateChangedEventArgs : EventArgs
{
    public MediaStateChangedEventArgs(MediaPlaybackState oldMediaState, MediaPlaybackState mediaState)
    {
        OldMediaState = oldMediaState;
        MediaState = mediaState;
    }

    public MediaPlaybackState OldMediaState { get; }

    public MediaPlaybackState MediaState { get; }
}
