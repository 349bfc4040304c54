namespace CircuitToolsV3.Implementations.Classes;

/// <summary>
/// Number wrapper class. Contains a text and value property for data binding.
/// </summary>
public class NumberWrapper(string text, double value)
{
    /// <summary>
    /// Gets or sets whether the item has been selected.
    /// </summary>
    /// <value>The selected.</value>
    public bool IsSelected { get; set; }

    /// <summary>
    /// Gets the item's text property.
    /// </summary>
    /// <value>The text.</value>
    public string Text { get; private set; } = text;

    /// <summary>
    /// Gets the item's value property.
    /// </summary>
    /// <value>The value.</value>
    public double Value { get; private set; } = value;
}
