using CircuitToolsV3.Implementations.Classes;

namespace CircuitToolsV3.Interfaces.Classes;

public interface IVideoFileInfo
{
    int Height { get; set; }
    int Width { get; set; }

    // ReSharper disable once UnusedMember.Global
    double Ratio => (Width == 0 ? 1 : (double)Width) / (Height == 0 ? 1 : Height);

    double FramesPerSecond { get; set; }

    double Duration { get; set; }

    bool IsEmpty { get; init; }

    public static IVideoFileInfo Empty()
    {
        return new VideoFileInfo() { IsEmpty = true };
    }
}
