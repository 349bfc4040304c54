// A replacement written for this project: the outside data-source library cannot be had.
namespace Melmevo.DataSource
{
    using System;
    using System.Globalization;

    /// <summary>
    /// Tells what kind of quantity a channel holds (speed, acceleration, distance), from its
    /// standard channel or else from its units, for unit conversion. Returns a boxed
    /// <see cref="ParameterUnitType"/>.
    /// </summary>
    public class ChannelToUnitTypeConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not MelmevoChannel channel)
            {
                return ParameterUnitType.NONE;
            }

            switch (channel.StandardChannel)
            {
                case VBoxChannel.Speed:
                case VBoxChannel.VerticalVelocity:
                    return ParameterUnitType.VELOCITY;
                case VBoxChannel.LongitudinalAcceleration:
                case VBoxChannel.LateralAcceleration:
                    return ParameterUnitType.ACCELERATION;
            }

            var units = (channel.Units ?? string.Empty).Trim().ToLowerInvariant();
            return units switch
            {
                "km/h" or "kmh" or "kph" or "mph" or "m/s" => ParameterUnitType.VELOCITY,
                "g" or "m/s²" or "m/s2" or "m/s^2" or "ft/s²" or "ft/s2" => ParameterUnitType.ACCELERATION,
                "m" or "km" or "ft" or "mi" or "metres" or "meters" => ParameterUnitType.DISTANCE,
                _ => ParameterUnitType.NONE,
            };
        }
    }
}
