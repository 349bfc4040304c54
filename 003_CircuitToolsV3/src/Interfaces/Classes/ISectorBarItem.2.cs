/*
 * Describes one coloured, labelled sector bar segment with a size, a scale and a scaled size, plus
 * copying and an emptiness test.
 */
using System.Windows.Media;

namespace CircuitToolsV3.Interfaces.Classes;

public interface ISectorBarItem
{
    /// <summary>
    /// default! of an interface type is null, so Empty is a null reference.
    /// </summary>
    public static ISectorBarItem Empty => default!;

    public int Index { get; set; }
    public string Text { get; set; }
    double Size { get; }
    public double Scale { get; set; }
    public double ScaledSize { get; }
    public Brush Colour { get; set; }

    public ISectorBarItem Copy();

    public bool IsEmpty();
}
