/*
 * Pairs a maths-channel parameter with a display name, a numeric value and a settable dirty flag.
 */
using CircuitToolsV3.Implementations.Enums;

namespace CircuitToolsV3.Interfaces.Models;

public interface IParameterMappingModel
{
    MathsChannelParameters Parameter { get; set; }

    string Name { get; set; }

    double Value { get; set; }
    bool IsDirty { get; set; }
}
