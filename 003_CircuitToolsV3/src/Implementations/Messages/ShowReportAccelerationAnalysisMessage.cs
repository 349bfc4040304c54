/*
 * Written for this project: asks the reports service to show the acceleration analysis (time spent in each range of forward acceleration). It carries no value.
 */
namespace CircuitToolsV3.Implementations.Messages;

public class ShowReportAccelerationAnalysisMessage
{
    private ShowReportAccelerationAnalysisMessage() { }

    public static ShowReportAccelerationAnalysisMessage Create()
    {
        return new();
    }
}
