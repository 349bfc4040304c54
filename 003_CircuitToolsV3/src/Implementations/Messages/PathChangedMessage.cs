/*
 * Carries a path string as Value, passed through unchanged; only Create builds instances.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class PathChangedMessage : ValueChangedMessage<string>
{
    private PathChangedMessage(string path) : base(path)
    {
    }

    public static PathChangedMessage Create(string path)
    {
        return new PathChangedMessage(path);
    }
}
