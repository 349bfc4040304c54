/*
 * Holds the editable state of a calculated channel: its name, description, units, display,
 * accumulate and integrate flags, the expression text, the elements it uses and any error text.
 * Every property goes through SetProperty, which raises PropertyChanged only when the new value
 * differs.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Melmevo.WPF.Controls;

namespace CircuitToolsV3.Implementations.Classes;

public class ExpressionBuilderViewModel : ObservableObject
{
    /// <summary>
    /// Starts as an empty read-only collection so bindings never see null. It cannot be edited in
    /// place, so updating it means assigning a whole new collection, which raises the change
    /// notification.
    /// </summary>
    private ReadOnlyCollection<ExpressionElement> elementsUsedBackingField = new(new List<ExpressionElement>());
    private string expressionBackingField = string.Empty;
    private string errorBackingField = string.Empty;
    private string mathsChannelNameBackingField = string.Empty;
    private string descriptionBackingField = string.Empty;
    private string unitsBackingField = string.Empty;
    private bool accumulateBackingField;
    private bool integrateBackingField;
    private bool showOnGraphBackingField;

    public string MathsChannelName
    {
        get => this.mathsChannelNameBackingField;
        set => this.SetProperty(ref this.mathsChannelNameBackingField, value);
    }

    public string Description
    {
        get => this.descriptionBackingField;
        set => this.SetProperty(ref this.descriptionBackingField, value);
    }

    public string Units { get => unitsBackingField; set => SetProperty(ref this.unitsBackingField, value); }

    public bool ShowOnGraph { get => showOnGraphBackingField; set => this.SetProperty(ref showOnGraphBackingField, value); }

    /// <summary>
    /// Accumulate and Integrate are independent flags, and nothing here stops both being set.
    /// </summary>
    public bool Accumulate { get => accumulateBackingField; set => this.SetProperty(ref accumulateBackingField, value); }

    public bool Integrate { get => integrateBackingField; set => this.SetProperty(ref integrateBackingField, value); }

    public ReadOnlyCollection<ExpressionElement> ElementsUsed { get => this.elementsUsedBackingField; set => this.SetProperty(ref elementsUsedBackingField, value); }

    public string Expression { get => expressionBackingField; set => SetProperty(ref expressionBackingField, value); }

    public string Error { get => errorBackingField; set => SetProperty(ref errorBackingField, value); }
}
