/*
 * Carries an ICircuitModel as its Value; the private constructor leaves Create as the only way to
 * build one.
 */
using CircuitToolsV3.Interfaces.Models;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class CircuitChangedMessage : ValueChangedMessage<ICircuitModel> {
    private CircuitChangedMessage(ICircuitModel iCircuitModel) : base(iCircuitModel) {
    }

    public static CircuitChangedMessage Create(ICircuitModel iCircuitModel) => new(iCircuitModel);
}
