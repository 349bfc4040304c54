/*
 * Chooses the template of a circuit combo box entry: one for the item shown in the closed box and
 * another for the entries of the drop-down list. Either may be a fixed template or a selector.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CircuitToolsV3.Implementations.Classes;

public class CircuitComboTemplateSelector : DataTemplateSelector
{
    public DataTemplate SelectedItemTemplate { get; set; }
    public DataTemplateSelector SelectedItemTemplateSelector { get; set; }
    public DataTemplate ComboBoxItemTemplate { get; set; }
    public DataTemplateSelector ComboBoxItemTemplateSelector { get; set; }

    /// <summary>
    /// An item inside a ComboBoxItem is a drop-down entry; anything else is the selection box.
    /// </summary>
    public override DataTemplate SelectTemplate(object item, DependencyObject container)
    {
        var itemToCheck = container;
        while (itemToCheck != null && itemToCheck is not ComboBoxItem && itemToCheck is not ComboBox)
        {
            itemToCheck = VisualTreeHelper.GetParent(itemToCheck);
        }

        var inDropDown = itemToCheck is ComboBoxItem;
        return inDropDown
            ? ComboBoxItemTemplate ?? ComboBoxItemTemplateSelector?.SelectTemplate(item, container)
            : SelectedItemTemplate ?? SelectedItemTemplateSelector?.SelectTemplate(item, container);
    }
}
