/*
 * Links one maths-channel parameter to a named numeric value, with read-only units text and an
 * optional source channel mapping.
 */
using CircuitToolsV3.Implementations.Enums;

namespace CircuitToolsV3.Interfaces.Models;
public interface IParameterMappingModel
{
    MathsChannelParameters Parameter { get; set; }
    string Name { get; set; }
    double Value { get; set; }
    bool IsDirty { get; set; }
    string Units { get; }
    string NameWithUnits { get; }
    IChannelMappingModel? SourceChannelMapping { get; set; }
}
