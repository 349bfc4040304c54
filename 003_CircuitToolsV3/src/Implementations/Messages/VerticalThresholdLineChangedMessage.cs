/*
 * Written for this project: a measure tool threshold line (IMeasureToolViewModel.StartKey or EndKey) changed to a new value.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class VerticalThresholdLineChangedMessage : ValueChangedMessage<(string Key, double Value)>
{
    private VerticalThresholdLineChangedMessage((string Key, double Value) line) : base(line)
    {
    }

    public static VerticalThresholdLineChangedMessage Create((string Key, double Value) line)
    {
        return new(line);
    }
}
