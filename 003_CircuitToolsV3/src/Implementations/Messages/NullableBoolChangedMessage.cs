/*
 * Carries a nullable bool as Value; the parameterless Create gives null, and the other overload
 * always gives true or false.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class NullableBoolChangedMessage : ValueChangedMessage<bool?>
{
    private NullableBoolChangedMessage(bool? value) : base(value)
    {
    }

    public static NullableBoolChangedMessage Create(bool value)
    {
        return new(value);
    }

    public static NullableBoolChangedMessage Create()
    {
        return new(default);
    }
}
