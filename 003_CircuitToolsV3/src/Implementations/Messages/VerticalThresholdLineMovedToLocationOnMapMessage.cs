/*
 * Written for this project: a measure tool line (IMeasureToolViewModel.StartKey or EndKey) was moved to a location picked on the map, given as an x-axis value.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class VerticalThresholdLineMovedToLocationOnMapMessage : ValueChangedMessage<(string Key, double Value)>
{
    private VerticalThresholdLineMovedToLocationOnMapMessage((string Key, double Value) line) : base(line)
    {
    }

    public static VerticalThresholdLineMovedToLocationOnMapMessage Create((string Key, double Value) line)
    {
        return new(line);
    }
}
