/*
 * Written for this project: asks MathsChannelService to revert the user channels to their state when the maths channels window opened. It carries no value.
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
