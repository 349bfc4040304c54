/*
 * Carries an int as Value; nothing here checks its sign or size, so any int passes through.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class IncrementOrDecrementMessage : ValueChangedMessage<int>
{
    private IncrementOrDecrementMessage(int incOrDec) : base(incOrDec)
    {
    }

    public static IncrementOrDecrementMessage Create(int incOrDec)
    {
        return new(incOrDec);
    }
}
