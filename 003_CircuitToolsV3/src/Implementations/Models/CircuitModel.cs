/*
 * Holds one circuit's description: name, length, outline points, split points, country, corners,
 * preview image and a selection flag. Every property raises change notifications. Most setters are
 * private, so SetCircuit is the route for filling them, and each assignment notifies only when the
 * value differs. Null list arguments become empty lists. Samples and splits are copied with
 * ToList, so later edits to the caller's lists don't reach the model.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using Melmevo.DataSource;

namespace CircuitToolsV3.Implementations.Models;

[DebuggerDisplay("{Name} {Sectors[0]}")]
public class CircuitModel : ObservableObject, ICircuitModel
{
	public string Name
	{
		get => nameBackingField;
		private set => SetProperty(ref nameBackingField, value);
	}

	public int Length
	{
		get => lengthBackingField;
		private set => SetProperty(ref lengthBackingField, value);
	}

	public List<Point> OutlineSamples
	{
		get => outlineSamplesBackingField;
		private set => SetProperty(ref outlineSamplesBackingField, value);
	}

	public List<SplitPoint> OriginalSplits
	{
		get => originalSplitsBackingField;
		set => SetProperty(ref originalSplitsBackingField, value);
	}

	public ImageSource? Preview
	{
		get => previewBackingField;
		set => SetProperty(ref previewBackingField, value);
	}

	public string Country
	{
		get => countryBackingField;
		private set => SetProperty(ref countryBackingField, value);
	}

	public List<CornerDefinition> Corners
	{
		get => cornersBackingField;
		private set => SetProperty(ref cornersBackingField, value);
	}

	private string nameBackingField = string.Empty;
	private bool isSelectedBackingField;
	private int lengthBackingField;
	private List<Point> outlineSamplesBackingField = [];
	private List<SplitPoint> originalSplitsBackingField = [];
	private string countryBackingField = string.Empty;
	private List<CornerDefinition> cornersBackingField = [];
	private ImageSource? previewBackingField;

	public bool IsSelected
	{
		get => isSelectedBackingField;
		set => SetProperty(ref isSelectedBackingField, value);
	}

	public void SetCircuit(string name, int length, List<Point>? samples = null, List<SplitPoint>? splits = null, string? country = null, ImageSource? preview = null, List<CornerDefinition>? corners = null)
	{
		Name = name;
		Length = length;
		OutlineSamples = samples is null ? [] : samples.ToList();
		OriginalSplits = splits is null ? [] : splits.ToList();
		// When country is omitted, Country is set to an empty string.
		Country = country ?? string.Empty;
		Preview = preview;
		// Corners keeps the caller's list instance, unlike samples and splits, so later changes to
		// that list show through the model.
		Corners = corners ?? [];
	}
}
