/*
 * Written for this project: asks the reports service to show the speed profile (time spent in each speed range). It carries no value.
 */
namespace CircuitToolsV3.Implementations.Messages;

public class ShowReportSpeedProfileMessage
{
    private ShowReportSpeedProfileMessage() { }

    public static ShowReportSpeedProfileMessage Create()
    {
        return new();
    }
}
