/*
 * Written for this project: asks the .vbo analyser to open and analyse the named .vbo file.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class OpenVboFile : ValueChangedMessage<string>
{
    private OpenVboFile(string filename) : base(filename)
    {
    }

    public static OpenVboFile Create(string filename)
    {
        return new(filename);
    }
}
