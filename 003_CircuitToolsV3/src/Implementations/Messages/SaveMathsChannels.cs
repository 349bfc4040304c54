/*
 * Written for this project: asks MathsChannelService to save the maths channels being edited and close the editor. It carries no value.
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
