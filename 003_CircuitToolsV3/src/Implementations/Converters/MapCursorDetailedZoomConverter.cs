/*
 * Turns a zoom level into a flag that is true once it reaches MinimumZoomRequirement, so 18 gives
 * false and 19 gives true; it works one way only.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace CircuitToolsV3.Implementations.Converters;

public class MapCursorDetailedZoomConverter : IValueConverter
{
    public const int MinimumZoomRequirement = 19;
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // ToString is called on value, so null would throw; text that is not a whole number yields
        // UnsetValue.
        if (!int.TryParse(value.ToString(), out int switchValue))
        {
            return DependencyProperty.UnsetValue;
        }

        return switchValue >= MinimumZoomRequirement;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
