// Plain stand-in written for this project: the direction of a chart zoom or pan.
namespace Melmevo.DataTypes.Win;

public enum ZoomOrientation
{
    Horizontal,
    Vertical,
    Both,
}
