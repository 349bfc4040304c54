/*
 * Sends one path together with an array of paths as a tuple, read as Value.Item1 and Value.Item2;
 * the array itself is shared, not copied.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class PathsMessage : ValueChangedMessage<(string, string[])>
{
    #region Public Methods

    private PathsMessage(string path, string[] paths) 
       : base((path, paths))
    {
    }

    public static PathsMessage Create(string path, string[] paths)
    {
        return new PathsMessage(path, paths);
    }
    #endregion
}
