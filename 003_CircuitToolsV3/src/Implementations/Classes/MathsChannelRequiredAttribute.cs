using CircuitToolsV3.Implementations.Enums;

namespace CircuitToolsV3.Implementations.Classes;

/// <summary>
/// The attribute used to decorate maths channels with their required source channels.
/// </summary>
/// <param name="requiredSourceChannels">The array of required added channels.</param>
public class MathsChannelRequiredAttribute(params NamedChannels[] requiredSourceChannels) : Attribute
{
    /// <summary>
    /// Gets an array of <see cref="NamedChannels"/>
    /// </summary>
    public NamedChannels[] RequiredChannels { get; } = requiredSourceChannels;
}
