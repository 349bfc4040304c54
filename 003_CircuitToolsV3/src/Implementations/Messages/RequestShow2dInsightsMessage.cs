/*
 * Written for this project: asks for the insights window to be shown (one window at most); it
 * carries the name of the corner to open at, or null to keep the current selection.
 */
namespace CircuitToolsV3.Implementations.Messages;

public class RequestShow2dInsightsMessage
{
    private RequestShow2dInsightsMessage(string? targetCornerName)
    {
        TargetCornerName = targetCornerName;
    }

    public string? TargetCornerName { get; }

    public static RequestShow2dInsightsMessage Create(string? targetCornerName = null)
    {
        return new(targetCornerName);
    }
}
