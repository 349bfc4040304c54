/*
 * Written for this project: sent by the reports window once its settings are ready and on each
 * generate command; the reports service then builds the report. It carries no value.
 */
namespace CircuitToolsV3.Implementations.Messages;

public class ReportSetupFinishedMessage
{
    private ReportSetupFinishedMessage() { }

    public static ReportSetupFinishedMessage Create()
    {
        return new();
    }
}
