/*
 * Sends a single text string as Value; Create is the only way to build the message.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class TextMessage : ValueChangedMessage<string>
{
    #region Public Methods

    private TextMessage(string text) 
       : base(text)
    {
    }

    public static TextMessage Create(string text)
    {
        return new TextMessage(text);
    }
    #endregion
}
