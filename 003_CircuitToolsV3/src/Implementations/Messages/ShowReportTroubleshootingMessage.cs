/*
 * Written for this project: asks the reports service to show the troubleshooting report (time spent at each number of satellites). It carries no value.
 */
namespace CircuitToolsV3.Implementations.Messages;

public class ShowReportTroubleshootingMessage
{
    private ShowReportTroubleshootingMessage() { }

    public static ShowReportTroubleshootingMessage Create()
    {
        return new();
    }
}
