/*
 * Written for this project: sent by TrackReportViewModel after the corner label display setting has changed. It carries no value.
 */
namespace CircuitToolsV3.Implementations.Messages;

public class CornerLabelDisplayChangedMessage
{
    private CornerLabelDisplayChangedMessage() { }

    public static CornerLabelDisplayChangedMessage Create()
    {
        return new();
    }
}
