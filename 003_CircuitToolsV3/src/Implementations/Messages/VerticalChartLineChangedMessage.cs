/*
 * Written for this project: a measure tool line (IMeasureToolViewModel.StartKey or EndKey) was moved on the chart to a new x-axis value.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class VerticalChartLineChangedMessage : ValueChangedMessage<(string Key, double Value)>
{
    private VerticalChartLineChangedMessage((string Key, double Value) line) : base(line)
    {
    }

    public static VerticalChartLineChangedMessage Create((string Key, double Value) line)
    {
        return new(line);
    }
}
