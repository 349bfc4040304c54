/*
 * Sends one path string as Value; Create is the only way to build the message.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class PathMessage : ValueChangedMessage<string>
{
    #region Public Methods

    private PathMessage(string path) 
       : base(path)
    {
    }

    public static PathMessage Create(string path)
    {
        return new PathMessage(path);
    }
    #endregion
}
