/*
 * Carries a single bool as Value; only Create builds instances.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class FlagChangedMessage2 : ValueChangedMessage<bool>
{
    private FlagChangedMessage2(bool value) : base(value)
    {
    }

    public static FlagChangedMessage2 Create(bool value)
    {
        return new(value);
    }
}
