/*
 * Carries a lap key string as Value, passed through unchanged; only Create builds instances.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class LapKeyChangedMessage : ValueChangedMessage<string>
{
    private LapKeyChangedMessage(string lapKey) : base(lapKey)
    {
    }

    public static LapKeyChangedMessage Create(string lapKey)
    {
        return new(lapKey);
    }
}
