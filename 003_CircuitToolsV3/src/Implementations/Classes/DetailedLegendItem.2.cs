/*
 * Holds one observable legend row, which is either a heading or an entry. The one-argument Create
 * makes a heading with IsHeading set and no colour or key. The three-argument Create makes an
 * entry with text, colour and key. Text and IsHeading can't change after construction, while
 * Colour and Key raise change notifications when set.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows.Media;
namespace CircuitToolsV3.Implementations.Classes;

public class DetailedLegendItem : ObservableObject
{
	private string textBackingField = string.Empty;
	public string Text
	{
		get => textBackingField;
		private set => SetProperty(ref textBackingField, value);
	}

	private Color colourBackingField;
	public Color Colour
	{
		get { return colourBackingField; }
		set { SetProperty(ref colourBackingField, value); }
	}

	private bool isHeadingBackingField;
	public bool IsHeading
	{
		get => isHeadingBackingField;
		private set => SetProperty(ref isHeadingBackingField, value);
	}

	private string keyBackingField = string.Empty;
	public string Key
	{
		get => keyBackingField;
		set => SetProperty(ref keyBackingField, value);
	}

	/// <summary>
	/// Builds a new SolidColorBrush from Colour's ARGB channels on every read, so each caller gets
	/// a separate brush that matches Colour at that moment.
	/// </summary>
	public Brush BrushColour
	{
		get
		{
			var brush = new SolidColorBrush(Color.FromArgb(Colour.A, Colour.R, Colour.G, Colour.B));
			return brush;
		}
	}

	private DetailedLegendItem(
			string text)
	{
		var t = text;

		Text = t;
		IsHeading = true;
	}

	private DetailedLegendItem(
		string text,
		Color colour,
		string key)
	{
		var t = text;
		var c = colour;
		var k = key;

		Text = t;
		Colour = c;
		Key = k;
	}

	public static DetailedLegendItem Create(
		string heading)
	{
		var h = new DetailedLegendItem(heading);
		return h;
	}

	public static DetailedLegendItem Create(
		string name,
		Color colour,
		string key)
	{
		var i = new DetailedLegendItem(name, colour, key);
		return i;
	}
}
