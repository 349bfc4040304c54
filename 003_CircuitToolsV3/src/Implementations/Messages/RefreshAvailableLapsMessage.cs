/*
 * Written for this project: tells TrackReportView to refresh the laps it offers through the track report service. It carries no value.
 */
namespace CircuitToolsV3.Implementations.Messages;

public class RefreshAvailableLapsMessage
{
    private RefreshAvailableLapsMessage() { }

    public static RefreshAvailableLapsMessage Create()
    {
        return new();
    }
}
