/*
 * Written for this project: asks MathsChannelService to open the maths channels window. It carries
 * no value.
 */
namespace CircuitToolsV3.Implementations.Messages;

public class ShowMathsChannelsView
{
    private ShowMathsChannelsView() { }

    public static ShowMathsChannelsView Create()
    {
        return new();
    }
}
