// Replacement written for this project: the shell property system's video and media groups, with
// the shell's units (frame rate in frames per 1000 seconds, duration in 100 ns units).
namespace Microsoft.WindowsAPICodePack.Shell.PropertySystem;

public class ShellProperty<T>
{
    public ShellProperty(T value)
    {
        Value = value;
    }

    /// <summary>Null when the file does not carry the property.</summary>
    public T Value { get; }
}

public class ShellProperties
{
    internal ShellProperties(VideoProperties video)
    {
        System = new PropertySystem(video);
    }

    public PropertySystem System { get; }

    public class PropertySystem
    {
        internal PropertySystem(VideoProperties video)
        {
            Video = new PropertySystemVideo(video);
            Media = new PropertySystemMedia(video);
        }

        public PropertySystemVideo Video { get; }

        public PropertySystemMedia Media { get; }
    }

    public class PropertySystemVideo
    {
        internal PropertySystemVideo(VideoProperties video)
        {
            FrameWidth = new ShellProperty<uint?>(video.Width);
            FrameHeight = new ShellProperty<uint?>(video.Height);
            FrameRate = new ShellProperty<uint?>(video.FramesPerSecond is double fps ? (uint)Math.Round(fps * 1000) : null);
        }

        public ShellProperty<uint?> FrameWidth { get; }

        public ShellProperty<uint?> FrameHeight { get; }

        /// <summary>Frames per 1000 seconds, e.g. 29970 for 29.97 fps.</summary>
        public ShellProperty<uint?> FrameRate { get; }
    }

    public class PropertySystemMedia
    {
        internal PropertySystemMedia(VideoProperties video)
        {
            Duration = new ShellProperty<ulong?>(video.Duration is TimeSpan duration ? (ulong)duration.Ticks : null);
        }

        /// <summary>In 100 ns units.</summary>
        public ShellProperty<ulong?> Duration { get; }
    }
}
