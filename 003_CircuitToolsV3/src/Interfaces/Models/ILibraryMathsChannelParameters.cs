/*
 * Declares a maths channel parameter store keyed by MathsChannelParameters; Populate copies every
 * entry of the given dictionary through SetParameter, so any rules SetParameter applies still hold
 * for each value.
 */
using CircuitToolsV3.Implementations.Enums;

namespace CircuitToolsV3.Interfaces.Models;
public interface ILibraryMathsChannelParameters
{
    Dictionary<MathsChannelParameters, double> ParameterMappings { get; set; }

    void SetParameter(MathsChannelParameters key, double value);
    double GetParameter(MathsChannelParameters key);

    public void Populate(Dictionary<MathsChannelParameters, double> data)
    {
        foreach (var item in data)
        {
            SetParameter(item.Key, item.Value);
        }
    }
}
