/*
 * Stores numeric maths-channel parameters keyed by MathsChannelParameters. SetParameter adds or
 * overwrites a value. GetParameter returns 0 for a key that was never set instead of throwing.
 */
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Interfaces.Models;

namespace CircuitToolsV3.Implementations.Models;

public class LibraryMathsChannelsParameters : ILibraryMathsChannelParameters
{
	public Dictionary<MathsChannelParameters, double> ParameterMappings { get; set; } = new Dictionary<MathsChannelParameters, double>();

	public void SetParameter(MathsChannelParameters key, double value)
	{
		ParameterMappings[key] = value;
	}

	public double GetParameter(MathsChannelParameters key)
	{
		return ParameterMappings.GetValueOrDefault(key);
	}
}
