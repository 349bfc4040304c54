/*
 * Written for this project: asks for the track report window to be shown (TrackReportService sends it
 * once the report view model is filled; MessageService opens or brings forward the window). It
 * carries no value.
 */
namespace CircuitToolsV3.Implementations.Messages;

public class ShowTrackReportMessage
{
    private ShowTrackReportMessage() { }

    public static ShowTrackReportMessage Create()
    {
        return new();
    }
}
