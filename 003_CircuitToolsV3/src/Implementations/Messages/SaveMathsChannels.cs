/*
 * Written for this project: asks MathsChannelService to save all maths channels and mappings. It carries no value.
 */
namespace CircuitToolsV3.Implementations.Messages;

public class SaveMathsChannels
{
    private SaveMathsChannels() { }

    public static SaveMathsChannels Create()
    {
        return new();
    }
}
