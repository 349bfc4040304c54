/*
 * Written for this project: sent by SectorBarChartControl when the chart is zoomed, panned or resized, asking for the vertical scale to be reset. It carries no value.
 */
namespace CircuitToolsV3.Implementations.Messages;

public class ResetVScaleMessage
{
    private ResetVScaleMessage() { }

    public static ResetVScaleMessage Create()
    {
        return new();
    }
}
