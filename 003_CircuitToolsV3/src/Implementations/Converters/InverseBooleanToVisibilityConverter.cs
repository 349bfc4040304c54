/*
 * Inverts WPF's BooleanToVisibilityConverter: true becomes Collapsed, and false, null or non-bool
 * input becomes Visible.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace CircuitToolsV3.Implementations.Converters;

public class InverseBooleanToVisibilityConverter : IValueConverter
{
    private readonly System.Windows.Controls.BooleanToVisibilityConverter booleanToVisibilityConverter = new System.Windows.Controls.BooleanToVisibilityConverter();

    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        return booleanToVisibilityConverter.Convert(value, targetType, parameter, culture) is Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // The inner ConvertBack gives true only for Visible, so after negation Visible maps to
        // false and Collapsed or Hidden map to true.
        return !(bool?)booleanToVisibilityConverter.ConvertBack(value, targetType, parameter, culture);
    }
}
