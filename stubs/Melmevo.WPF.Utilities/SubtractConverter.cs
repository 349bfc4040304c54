// Plain stand-in written for this project: a multi-value converter giving the first value minus
// the others.
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Melmevo.WPF.Utilities;

public class SubtractConverter : IMultiValueConverter
{
    /// <summary>
    /// The first value minus each later value; any value that is not a number gives
    /// DependencyProperty.UnsetValue.
    /// </summary>
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values == null || values.Length == 0)
            return DependencyProperty.UnsetValue;

        double result = 0;
        for (int i = 0; i < values.Length; i++)
        {
            if (values[i] is not IConvertible convertible)
                return DependencyProperty.UnsetValue;

            double value;
            try
            {
                value = convertible.ToDouble(culture);
            }
            catch (FormatException)
            {
                return DependencyProperty.UnsetValue;
            }

            result = i == 0 ? value : result - value;
        }

        return result;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
