/*
 * Describes a video's size, frame rate and duration. Empty() builds a VideoFileInfo flagged
 * IsEmpty, an init-only flag fixed at creation.
 */
using CircuitToolsV3.Implementations.Classes;

namespace CircuitToolsV3.Interfaces.Classes;

public interface IVideoFileInfo
{
    public static IVideoFileInfo Empty()
    {
        return new VideoFileInfo { IsEmpty = true };
    }

    public int Height { get; set; }
    public int Width { get; set; }
    /// <summary>
    /// Floating-point division: 1920 by 1080 gives about 1.778. A zero Height yields Infinity or
    /// NaN instead of throwing.
    /// </summary>
    public double Ratio => (double)Width / Height;
    public double FramesPerSecond { get; set; }
    public double Duration { get; set; }
    public bool IsEmpty { get; init; }
}
