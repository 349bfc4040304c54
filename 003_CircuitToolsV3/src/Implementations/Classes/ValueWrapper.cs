/*
 * Pairs a value with the text a combo box shows for it, and tracks whether that entry is selected.
 * The constructor is protected, so callers build instances through the two Create methods. Only
 * IsSelected can change after creation. It goes through SetProperty, which raises PropertyChanged
 * only when the new value differs, so bound views update.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows;

namespace CircuitToolsV3.Implementations.Classes;

/// <summary>
/// A wrapper class for providing a text and value pair for the combobox visible controls.
/// </summary>
/// <typeparam name="T">The enum type for the value.</typeparam>
public class ValueWrapper<T> : ObservableObject
{
    /// <summary>
    /// Backing store for IsSelected; it stays false unless the three-argument Create sets it.
    /// </summary>
    private bool isSelectedBackingField;
    protected ValueWrapper(T value, string text)
    {
        T valueLocal = value;
        string textLocal = text;

        this.Value = valueLocal;
        this.Text = textLocal;
    }

    /// <summary>
    /// Creates a wrapper with the given value and display text which defaults to unselected.
    /// </summary>
    /// <param name="value">The object.</param>
    /// <param name="text">The display text.</param>
    /// <returns>An unselected ValueWrapper</returns>
    public static ValueWrapper<T> Create(T value, string text) => new(value, text);

    /// <summary>
    /// Creates a wrapper with the given value and display text with the initial selected state.
    /// </summary>
    /// <param name="value">The object.</param>
    /// <param name="text">The display text.</param>
    /// <param name="isSelected">The selected state.</param>
    /// <returns>A selected or unselected ValueWrapper depending on isSelected.</returns>
    public static ValueWrapper<T> Create(T value, string text, bool isSelected) => new(value, text) { IsSelected = isSelected };

    /// <summary>
    /// Value and Text are set once in the constructor and never change for an instance.
    /// </summary>
    public T Value { get; }

    public string Text { get; }

    /// <summary>
    /// Gets or sets a value indicating whether this instance is selected.
    /// </summary>
    /// <value>
    /// <c>true</c> if this instance is selected; otherwise, <c>false</c>.
    /// </value>
    public bool IsSelected { get => isSelectedBackingField; set => SetProperty(ref isSelectedBackingField, value); }
}
