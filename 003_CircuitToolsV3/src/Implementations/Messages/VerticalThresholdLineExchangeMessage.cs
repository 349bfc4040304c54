/*
 * Written for this project: asks the measure tool to swap its start and end lines (IMeasureToolViewModel.StartKey and EndKey). It carries no value.
 */
namespace CircuitToolsV3.Implementations.Messages;

public class VerticalThresholdLineExchangeMessage
{
    private VerticalThresholdLineExchangeMessage() { }

    public static VerticalThresholdLineExchangeMessage Create()
    {
        return new();
    }
}
