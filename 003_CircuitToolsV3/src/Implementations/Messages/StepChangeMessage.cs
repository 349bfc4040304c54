/*
 * Carries an integer step amount as its Value; it is built only through the static Create factory.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class StepChangeMessage : ValueChangedMessage<int> {
    private StepChangeMessage(int incOrDec) : base(incOrDec) {
    }

    public static StepChangeMessage Create(int incOrDec) => new(incOrDec);
}
