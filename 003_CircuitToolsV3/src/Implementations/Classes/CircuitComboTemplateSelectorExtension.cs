/*
 * Lets XAML build a CircuitComboTemplateSelector inline by setting its four template and selector
 * properties as markup attributes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace CircuitToolsV3.Implementations.Classes;

/// <summary>
/// Markup extension for the <see cref="CircuitComboTemplateSelector"/>
/// </summary>
public class CircuitComboTemplateSelectorExtension : MarkupExtension
{
    /// <inheritdoc cref="TemplateSelectorExtension.SelectedItemTemplate"/>
    public DataTemplate SelectedItemTemplate { get; set; }
    /// <inheritdoc cref="TemplateSelectorExtension.SelectedItemTemplateSelector"/>
    public DataTemplateSelector SelectedItemTemplateSelector { get; set; }
    /// <inheritdoc cref="TemplateSelectorExtension.ComboBoxItemTemplate"/>
    public DataTemplate ComboBoxItemTemplate { get; set; }
    /// <inheritdoc cref="TemplateSelectorExtension.ComboBoxItemTemplateSelector"/>
    public DataTemplateSelector ComboBoxItemTemplateSelector { get; set; }
    /// <summary>
    /// Returns a new selector each time the markup is evaluated, so no two elements share one.
    /// serviceProvider is not used, and unset properties pass through as null.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => new CircuitComboTemplateSelector()
    {
        // Copy markup properties to the template selector's properties
        SelectedItemTemplate = SelectedItemTemplate,
        SelectedItemTemplateSelector = SelectedItemTemplateSelector,
        ComboBoxItemTemplate = ComboBoxItemTemplate,
        ComboBoxItemTemplateSelector = ComboBoxItemTemplateSelector,
    };
}
