/*
 * Written for this project: asks the reports service to show the g-force analysis (time spent in each range of combined acceleration). It carries no value.
 */
namespace CircuitToolsV3.Implementations.Messages;

public class ShowReportGforceAnalysisMessage
{
    private ShowReportGforceAnalysisMessage() { }

    public static ShowReportGforceAnalysisMessage Create()
    {
        return new();
    }
}
