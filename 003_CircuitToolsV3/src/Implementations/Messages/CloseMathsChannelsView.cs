/*
 * Written for this project: sent when MathsChannelsView closes through OK or the window; MathsChannelService handles the close. It carries no value.
 */
namespace CircuitToolsV3.Implementations.Messages;

public class CloseMathsChannelsView
{
    private CloseMathsChannelsView() { }

    public static CloseMathsChannelsView Create()
    {
        return new();
    }
}
