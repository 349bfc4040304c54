/*
 * Wraps an expression element with mutable working values: channel, previous, accumulate and
 * integrate values plus a parameter name.
 */
using System.Collections.Frozen;
using System.Runtime.CompilerServices;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Win32;
using Newtonsoft.Json;
using Melmevo.Core;
using Melmevo.DataTypes;
using Melmevo.WPF.Controls;
using Melmevo.WPF.Utilities;
using WinApplication = System.Windows.Application;
using WinMessageBox = System.Windows.MessageBox;

namespace CircuitToolsV3.Implementations.Classes;

/// <summary>
/// The primary-constructor parameters only seed the properties, which stay settable afterwards.
/// </summary>
internal class ExpressionElementPresenter(ExpressionElement expressionElement, double channelValue, double previousValue, double accumulateValue, double integrateValue, string parameterName)
{
    public ExpressionElement ExpressionElement { get; set; } = expressionElement;

    public double ChannelValue { get; set; } = channelValue;

    public double PreviousValue { get; set; } = previousValue;

    public double AccumulateValue { get; set; } = accumulateValue;

    public double IntegrateValue { get; set; } = integrateValue;

    public string ParameterName { get; set; } = parameterName;

    /// <summary>
    /// Create starts every numeric value at 0.0 and leaves the parameter name empty for callers to
    /// fill in later.
    /// </summary>
    public static ExpressionElementPresenter Create(ExpressionElement expressionElement) => new(expressionElement, 0.0, 0.0, 0.0, 0.0, string.Empty);
}
