// Plain stand-in written for this project: the media element's surface as the program's player
// uses it. It decodes nothing; it keeps the state it is asked for and raises the matching events.
using System.Windows.Controls;
using Unosquare.FFME.Common;

namespace Unosquare.FFME;

// Buffering and end-of-media are never raised: the stand-in has no decoder.
#pragma warning disable CS0067
public class MediaElement : UserControl, IDisposable
{
    private Uri source;

    public event EventHandler BufferingStarted;

    public event EventHandler BufferingEnded;

    public event EventHandler<MediaOpeningEventArgs> MediaOpening;

    public event EventHandler<MediaStateChangedEventArgs> MediaStateChanged;

    public event EventHandler MediaEnded;

#pragma warning restore CS0067

    public bool IsMuted { get; set; }

    public bool ScrubbingEnabled { get; set; }

    public double SpeedRatio { get; set; } = 1.0;

    /// <summary>0 to 1; the stand-in never buffers, so it stays 0.</summary>
    public double BufferingProgress { get; private set; }

    public RendererOptions RendererOptions { get; } = new();

    public MediaPlaybackState MediaState { get; private set; } = MediaPlaybackState.Close;

    /// <summary>Null until media is open.</summary>
    public TimeSpan? ActualPosition { get; private set; }

    /// <summary>Not known without a decoder; 0 until media is open.</summary>
    public double VideoFrameRate { get; private set; }

    /// <summary>Raises MediaOpening so the caller can set its options, then stands paused at zero.</summary>
    public Task<bool> Open(Uri uri)
    {
        source = uri ?? throw new ArgumentNullException(nameof(uri));
        MediaOpening?.Invoke(this, new MediaOpeningEventArgs(new MediaOptions()));
        ActualPosition = TimeSpan.Zero;
        SetState(MediaPlaybackState.Pause);
        return Task.FromResult(true);
    }

    public Task<bool> Play() => Task.FromResult(SetState(MediaPlaybackState.Play));

    public Task<bool> Pause() => Task.FromResult(SetState(MediaPlaybackState.Pause));

    public Task<bool> Stop()
    {
        if (source != null)
            ActualPosition = TimeSpan.Zero;
        return Task.FromResult(SetState(MediaPlaybackState.Stop));
    }

    public Task<bool> Close()
    {
        source = null;
        ActualPosition = null;
        return Task.FromResult(SetState(MediaPlaybackState.Close));
    }

    public Task<bool> Seek(TimeSpan position)
    {
        if (source == null)
            return Task.FromResult(false);
        ActualPosition = position < TimeSpan.Zero ? TimeSpan.Zero : position;
        return Task.FromResult(true);
    }

    /// <summary>Frame stepping puts the element in the manual state.</summary>
    public Task<bool> StepForward() => Task.FromResult(SetState(MediaPlaybackState.Manual));

    public void Dispose()
    {
        source = null;
        ActualPosition = null;
        MediaState = MediaPlaybackState.Close;
    }

    private bool SetState(MediaPlaybackState state)
    {
        if (source == null && state != MediaPlaybackState.Close)
            return false;
        if (MediaState == state)
            return true;

        var old = MediaState;
        MediaState = state;
        MediaStateChanged?.Invoke(this, new MediaStateChangedEventArgs(old, state));
        return true;
    }
}

public class RendererOptions
{
    public VideoRendererImageType VideoImageType { get; set; } = VideoRendererImageType.WriteableBitmap;
}

public enum VideoRendererImageType
{
    WriteableBitmap,
    InteropBitmap,
}
