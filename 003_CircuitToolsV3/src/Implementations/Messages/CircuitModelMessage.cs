/*
 * Broadcasts a circuit model, optionally with a flag telling recipients to recreate laps.
 */
using System.Diagnostics.CodeAnalysis;
using CircuitToolsV3.Interfaces.Models;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class CircuitModelMessage : ValueChangedMessage<ICircuitModel>
{
    private CircuitModelMessage(ICircuitModel iCircuitModel)
       : base(iCircuitModel)
    {
    }

    /// <summary>
    /// Get-only and false unless the two-argument constructor sets it, so Create(model) and
    /// Create(model, false) look the same to a recipient.
    /// </summary>
    public bool ForceLapRecreation { get;}

    /// <summary>
    /// Chains to the one-argument constructor so Value is set before the flag is assigned.
    /// </summary>
    private CircuitModelMessage(ICircuitModel iCircuitModel, bool forceLapRecreation) 
       : this(iCircuitModel)
    {
        ForceLapRecreation = forceLapRecreation;
    }

    public static CircuitModelMessage Create(ICircuitModel iCircuitModel)
    {
        return new CircuitModelMessage(iCircuitModel);
    }

    public static CircuitModelMessage Create(ICircuitModel iCircuitModel, bool forceLapRecreation)
    {
        return new CircuitModelMessage(iCircuitModel, forceLapRecreation);
    }
}
