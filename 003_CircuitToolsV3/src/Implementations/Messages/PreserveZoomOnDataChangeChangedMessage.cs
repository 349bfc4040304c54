/*
 * Written for this project: sets whether SectorBarChartControl keeps its zoom when the chart data change.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class PreserveZoomOnDataChangeChangedMessage : ValueChangedMessage<bool>
{
    private PreserveZoomOnDataChangeChangedMessage(bool preserveZoom) : base(preserveZoom)
    {
    }

    public static PreserveZoomOnDataChangeChangedMessage Create(bool preserveZoom)
    {
        return new(preserveZoom);
    }
}
