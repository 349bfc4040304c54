/*
 * Written for this project: sent by SectorBarChartControl when the cursor is moved with the arrow keys, asking for the chart to be rescaled around the marker. It carries no value.
 */
namespace CircuitToolsV3.Implementations.Messages;

public class ScaleOnMarkerMessage
{
    private ScaleOnMarkerMessage() { }

    public static ScaleOnMarkerMessage Create()
    {
        return new();
    }
}
