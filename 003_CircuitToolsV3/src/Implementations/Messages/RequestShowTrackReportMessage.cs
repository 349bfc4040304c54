/*
 * Written for this project: sent by TrackReportService once the track report view model is filled;
 * the track report window is then shown (one window at most). It carries no value.
 */
namespace CircuitToolsV3.Implementations.Messages;

public class RequestShowTrackReportMessage
{
    private RequestShowTrackReportMessage() { }

    public static RequestShowTrackReportMessage Create()
    {
        return new();
    }
}
