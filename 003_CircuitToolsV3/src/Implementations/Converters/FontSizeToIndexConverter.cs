/*
 * Converts between FontSize values and the numbers 1 to 6 in both directions, with Small as 1 up
 * through EvenLarger as 6. Convert returns doubles, while ConvertBack accepts any value whose
 * string form is a whole number, so a double 3 passed back becomes Large.
 */
using System;
using System.Windows;
using System.Windows.Data;
using CircuitToolsV3.Implementations.Enums;

namespace CircuitToolsV3.Implementations.Converters;

public class FontSizeToIndexConverter : IValueConverter
{
    /// <summary>
    /// Any input that is not a FontSize, null included, gives DependencyProperty.UnsetValue, so the
    /// binding never receives a made-up number.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        FontSize fontSize;

        if (value is FontSize size)
        {
            fontSize = size;
        }
        else
        {
            return DependencyProperty.UnsetValue;
        }

        switch (fontSize)
        {
            case FontSize.Small:
                return 1d;
            case FontSize.Medium:
                return 2d;
            case FontSize.Large:
                return 3d;
            case FontSize.Larger:
                return 4d;
            case FontSize.Largest:
                return 5d;
            case FontSize.EvenLarger:
                return 6d;
            default:
                return DependencyProperty.UnsetValue;
        }
    }
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // ToString is called on value, so value must not be null; a string such as "2.5" fails to
        // parse and gives UnsetValue, as does any whole number outside 1 to 6.
        if (!int.TryParse(value.ToString(), out int switchValue))
        {
            return DependencyProperty.UnsetValue;
        }
            
        switch (switchValue)
        {
            case 1:
                return FontSize.Small;
            case 2:
                return FontSize.Medium;
            case 3:
                return FontSize.Large;
            case 4:
                return FontSize.Larger;
            case 5:
                return FontSize.Largest;
            case 6:
                return FontSize.EvenLarger;
            default:
                return DependencyProperty.UnsetValue;
        }
    }
}
