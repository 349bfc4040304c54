/*
 * A mutable failure record filled through Populate overloads that set the entity and nature and,
 * optionally, a message and additional detail.
 */
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Interfaces.Classes;

namespace CircuitToolsV3.Implementations.Classes;

public class FailureMessage : IFailureMessage
{
    /// <summary>
    /// Fields not passed keep their earlier values, so calling this after a fuller overload leaves
    /// the previous Message and Additional in place.
    /// </summary>
    public void Populate(string entity, FailureType nature)
    {
        this.Entity = entity;
        this.Nature = nature;
    }

    public void Populate(string entity, string message, FailureType nature)
    {
        this.Entity = entity;
        this.Message = message;
        this.Nature = nature;
    }

    public void Populate(string entity, string message, string additional, FailureType nature)
    {
        this.Entity = entity;
        this.Message = message;
        this.Nature = nature;
        this.Additional = additional;
    }

    public string Entity { get; private set; } = string.Empty;

    public FailureType Nature { get; private set; }

    public string Message { get; private set; } = string.Empty;

    public string Additional { get; private set; } = string.Empty;
}
