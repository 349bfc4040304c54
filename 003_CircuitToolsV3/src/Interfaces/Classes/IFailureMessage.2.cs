/*
 * A failure record filled in through Populate, since every property is read-only.
 */
using CircuitToolsV3.Implementations.Enums;

namespace CircuitToolsV3.Interfaces.Classes;

public interface IFailureMessage
{
    string Entity { get; }
    string Message { get; }
    FailureType Nature { get; }
    string Additional { get; }

    /// <summary>
    /// The overloads add the message and then the additional text in turn.
    /// </summary>
    void Populate(string entity, FailureType nature);
    void Populate(string entity, string message, FailureType nature);
    void Populate(string entity, string message, string additional, FailureType nature);
}
