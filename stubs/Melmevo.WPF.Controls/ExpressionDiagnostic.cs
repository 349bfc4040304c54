// A replacement written for this project: the outside maths-channel library cannot be had.
// It lives with ExpressionElement (Melmevo.WPF.Controls), which it carries.
namespace Melmevo.MathsChannel
{
    using Melmevo.WPF.Controls;

    /// <summary>
    /// The values one element of a maths-channel expression brings to an evaluation: the channel's
    /// value now, at the previous sample, its running total and its integral so far, and the
    /// variable name the element stands for.
    /// </summary>
    public class ExpressionDiagnostic
    {
        public ExpressionDiagnostic(ExpressionElement expressionElement, double channelValue, double previousValue, double accumulateValue, double integrateValue, string parameterName)
        {
            this.ExpressionElement = expressionElement;
            this.ChannelValue = channelValue;
            this.PreviousValue = previousValue;
            this.AccumulateValue = accumulateValue;
            this.IntegrateValue = integrateValue;
            this.ParameterName = parameterName;
        }

        public ExpressionElement ExpressionElement { get; }

        public double ChannelValue { get; }

        public double PreviousValue { get; }

        /// <summary>The running total so far; NaN when not started.</summary>
        public double AccumulateValue { get; set; }

        public double IntegrateValue { get; }

        /// <summary>The variable name the element stands for; empty when it supplies no value.</summary>
        public string ParameterName { get; }

        /// <summary>An element without values (all NaN) and without a variable name.</summary>
        public static ExpressionDiagnostic Create(ExpressionElement expressionElement) =>
            new ExpressionDiagnostic(expressionElement, double.NaN, double.NaN, double.NaN, double.NaN, string.Empty);
    }
}
