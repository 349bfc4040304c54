/*
 * A bindable legend row that is either a heading or a coloured entry with a key. Each setter
 * raises change notification only when the value differs.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows.Media;

namespace CircuitToolsV3.Implementations.Classes;

public class DetailedLegendItem : ObservableObject
{
    private string textBackingField = string.Empty;
    private Color colourBackingField;
    private bool isHeadingBackingField;
    private string keyBackingField = string.Empty;

    /// <summary>
    /// Heading rows carry only text, so Colour keeps its default and Key stays empty.
    /// </summary>
    private DetailedLegendItem(string text)
    {
        this.Text = text;
        this.IsHeading = true;
    }

    private DetailedLegendItem(string text, Color colour, string key)
    {
        this.Text = text;
        this.Colour = colour;
        this.Key = key;
    }

    public static DetailedLegendItem Create(string heading)
    {
        return new DetailedLegendItem(heading);
    }

    public static DetailedLegendItem Create(string name, Color colour, string key)
    {
        return new DetailedLegendItem(name, colour, key);
    }

    /// <summary>
    /// Text and IsHeading have private setters, so a row cannot switch between heading and entry
    /// after creation.
    /// </summary>
    public string Text
    {
        get => this.textBackingField;
        private set => this.SetProperty(ref this.textBackingField, value);
    }

    public Color Colour
    {
        get => this.colourBackingField;
        set => this.SetProperty(ref this.colourBackingField, value);
    }

    /// <summary>
    /// Builds a new SolidColorBrush from the current colour on every read.
    /// </summary>
    public Brush BrushColour => new SolidColorBrush(Color.FromArgb(this.Colour.A, this.Colour.R, this.Colour.G, this.Colour.B));

    public bool IsHeading
    {
        get => this.isHeadingBackingField;
        private set => this.SetProperty(ref this.isHeadingBackingField, value);
    }

    public string Key
    {
        get => this.keyBackingField;
        set => this.SetProperty(ref this.keyBackingField, value);
    }
}
