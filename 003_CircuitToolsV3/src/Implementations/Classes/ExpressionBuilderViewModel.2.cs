/*
 * Holds the editable fields of a maths-channel expression form as observable properties. Every
 * setter goes through SetProperty, so bindings are notified only when a value actually changes.
 * The strings start empty, the flags start false, and ElementsUsed starts as an empty read-only
 * collection rather than null.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;

namespace CircuitToolsV3.Implementations.Classes;

public class ExpressionBuilderViewModel : ObservableObject
{
	public string MathsChannelName
	{
		get => mathsChannelNameBackingField;
		set => SetProperty(ref mathsChannelNameBackingField, value);
	} string mathsChannelNameBackingField = string.Empty;

	public string Description
	{
		get => descriptionBackingField;
		set => SetProperty(ref descriptionBackingField, value);
	} string descriptionBackingField = string.Empty;

	public string Units
	{
		get => unitsBackingField;
		set => SetProperty(ref unitsBackingField, value);
	} string unitsBackingField = string.Empty;

	/// <summary>
	/// The collection can't be added to, so it is replaced as a whole, and only assigning a new
	/// collection raises a change notification.
	/// </summary>
	public ReadOnlyCollection<Melmevo.WPF.Controls.ExpressionElement> ElementsUsed
	{
		get => elementsUsedBackingField;
		set => SetProperty(ref elementsUsedBackingField, value);
	} ReadOnlyCollection<Melmevo.WPF.Controls.ExpressionElement> elementsUsedBackingField = new(new List<Melmevo.WPF.Controls.ExpressionElement>());

	public bool ShowOnGraph
	{
		get => showOnGraphBackingField;
		set => SetProperty(ref showOnGraphBackingField, value);
	} bool showOnGraphBackingField;

	public bool Accumulate
	{
		get => accumulateBackingField;
		set => SetProperty(ref accumulateBackingField, value);
	} bool accumulateBackingField = false;

	public bool Integrate
	{
		get => integrateBackingField;
		set => SetProperty(ref integrateBackingField, value);
	} bool integrateBackingField = false;

	/// <summary>
	/// Held as raw text, and nothing in this class parses it or checks it against ElementsUsed.
	/// </summary>
	public string Expression
	{
		get => expressionBackingField;
		set => SetProperty(ref expressionBackingField, value);
	} string expressionBackingField = string.Empty;

	public string Error
	{
		get => errorBackingField;
		set => SetProperty(ref errorBackingField, value);
	} string errorBackingField = string.Empty;
}
