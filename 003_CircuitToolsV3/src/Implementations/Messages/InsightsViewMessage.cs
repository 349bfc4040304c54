/*
 * Written for this project: asks for the insights window to be shown (InsightsService sends it once
 * the insights are built; MessageService opens or brings forward the window). It carries the corner
 * to open at, or null to keep the current selection.
 */
namespace CircuitToolsV3.Implementations.Messages;

public class InsightsViewMessage
{
    public InsightsViewMessage(string targetCornerName)
    {
        TargetCornerName = targetCornerName;
    }

    public string TargetCornerName { get; }
}
