/*
 * Written for this project: asks MathsChannelService to drop the edits made to the maths channels and close the editor. It carries no value.
 */
namespace CircuitToolsV3.Implementations.Messages;

public class CancelMathsChannels
{
    private CancelMathsChannels() { }

    public static CancelMathsChannels Create()
    {
        return new();
    }
}
