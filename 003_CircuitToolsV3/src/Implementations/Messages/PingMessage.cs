/*
 * Carries a freshly created object as Value, so each ping is a distinct instance that holds no
 * data.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class PingMessage : ValueChangedMessage<object>
{
    private PingMessage(object value) : base(value)
    {
    }

    public static PingMessage Create()
    {
        return new(new object());
    }
}
