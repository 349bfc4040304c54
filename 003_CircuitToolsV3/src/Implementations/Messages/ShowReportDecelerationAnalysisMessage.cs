/*
 * Written for this project: asks the reports service to show the deceleration analysis (time spent in each range of braking). It carries no value.
 */
namespace CircuitToolsV3.Implementations.Messages;

public class ShowReportDecelerationAnalysisMessage
{
    private ShowReportDecelerationAnalysisMessage() { }

    public static ShowReportDecelerationAnalysisMessage Create()
    {
        return new();
    }
}
