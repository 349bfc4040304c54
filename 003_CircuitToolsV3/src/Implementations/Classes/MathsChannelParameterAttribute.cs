using CircuitToolsV3.Implementations.Enums;

namespace CircuitToolsV3.Implementations.Classes;

/// <summary>
/// The attribute used to decorate maths channels that use channel parameters.
/// </summary>
/// <param name="parameters">The array of parameters.</param>
public class MathsChannelParameterAttribute(params MathsChannelParameters[] parameters) : Attribute
{
    /// <summary>
    /// Gets the required array of channels.
    /// </summary>
    public MathsChannelParameters[] Parameters { get; set; } = parameters;
}
