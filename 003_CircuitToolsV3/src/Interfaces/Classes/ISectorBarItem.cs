/*
 * Declares an item of a sector bar with an index, text, colour and sizes, where Size and
 * ScaledSize are read-only, plus Copy, IsEmpty and a static Empty item.
 */
using System.Windows.Media;

namespace CircuitToolsV3.Interfaces.Classes;

public interface ISectorBarItem
{
    int Index { get; set; }
    string Text { get; set; }
    double Size { get; }
    double Scale { get; set; }
    double ScaledSize { get; }
    Brush Colour { get; set; }

    ISectorBarItem Copy();
    bool IsEmpty();

    public static ISectorBarItem Empty { get; }
}
