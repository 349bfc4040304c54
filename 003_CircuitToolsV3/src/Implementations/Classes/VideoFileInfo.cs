/*
 * Holds a video's size, frame rate and duration; Ratio is width over height, or 0 when height is
 * 0, so 1920 by 1080 gives about 1.78.
 */
namespace CircuitToolsV3.Implementations.Classes;

using System.Runtime.CompilerServices;
using CircuitToolsV3.Interfaces.Classes;

public class VideoFileInfo : IVideoFileInfo
{
    public int Height { get; set; }

    public int Width { get; set; }

    public double Ratio => this.Height == 0 ? 0 : (double)this.Width / (double)this.Height;

    public double FramesPerSecond { get; set; }

    public double Duration { get; set; }

    public bool IsEmpty { get; init; }
}
