/*
 * Written for this project: asks the reports service to show the track report of the selected session. It carries no value.
 */
namespace CircuitToolsV3.Implementations.Messages;

public class ShowReportTrackReportMessage
{
    private ShowReportTrackReportMessage() { }

    public static ShowReportTrackReportMessage Create()
    {
        return new();
    }
}
