/*
 * Bundles an expression element with a parameter name and four mutable doubles named for the
 * current, previous, accumulated and integrated values.
 */
using Melmevo.WPF.Controls;
namespace CircuitToolsV3.Implementations.Classes;

internal class ExpressionElementState
{
	public ExpressionElement ExpressionElement { get; set; }
	public double ChannelValue { get; set; }
	public double PreviousValue { get; set; }
	public double AccumulateValue { get; set; }
	public double IntegrateValue { get; set; }
	public string ParameterName { get; set; }

	public ExpressionElementState(
		ExpressionElement expressionElement,
		double channelValue,
		double previousValue,
		double accumulateValue,
		double integrateValue,
		string parameterName)
	{
		ExpressionElement = expressionElement;
		ChannelValue = channelValue;
		PreviousValue = previousValue;
		AccumulateValue = accumulateValue;
		IntegrateValue = integrateValue;
		ParameterName = parameterName;
	}

	/// <summary>
	/// Starts every number at zero and the parameter name empty, so a fresh state carries no
	/// earlier values.
	/// </summary>
	public static ExpressionElementState Create(
		ExpressionElement expressionElement)
	{
		var v = new ExpressionElementState(
			expressionElement,
			0,
			0,
			0,
			0,
			string.Empty);
		return v;
	}
}
