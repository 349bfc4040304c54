/*
 * Converts a channel's samples into the user's chosen speed, acceleration or distance units, which
 * it reads from the general settings service. The channel's unit type picks a branch. Each branch
 * maps the setting to a multiplier and a unit label, scales every sample into a new list, and
 * returns a rebuilt channel with that label. Source data are taken as km/h, g and metres, because
 * those settings use a multiplier of 1.0. Channels of any other type, and calls with
 * skipConversion set, come back unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using Melmevo.Core;
using Melmevo.DataSource;

namespace CircuitToolsV3.Implementations.Classes;

public static class UnitConversion
{
    /// <summary>
    /// Extension on the sample list; it returns the channel and data as a pair so the caller gets
    /// the matching unit label together with the scaled values.
    /// </summary>
    public static (MelmevoChannel melmevoChannel, List<double> data) ConvertChannel(this List<double> data, MelmevoChannel melmevoChannel, bool skipConversion = false)
    {
        // Skipping returns the same list instance rather than a copy, so later edits to the result
        // also change the caller's list.
        if (skipConversion)
        {
            return (melmevoChannel, data);
        }

        var generalSettings = IServiceHelper.GetService<IGeneralSettingsModel>();

        // The converter's result is cast to ParameterUnitType, so it must return a boxed value of
        // that enum or the cast throws.
        switch ((ParameterUnitType)new ChannelToUnitTypeConverter().Convert(melmevoChannel, null, null, null))
        {
            case ParameterUnitType.VELOCITY:
                {
                    double speedMultiplier;
                    string speedUnits;

                    switch (generalSettings.SpeedUnits)
                    {
                        case SpeedUnit.KilometresPerHour:
                            (speedMultiplier, speedUnits) = (1.0, Properties.Resources.Speed_Kmh);
                            break;
                        case SpeedUnit.MilesPerHour:
                            (speedMultiplier, speedUnits) = (SpeedConstants.KilometresPerHourToMilesPerHour, Properties.Resources.Speed_Mph);
                            break;
                        // An unrecognised setting keeps the channel's own unit label with a
                        // multiplier of 1.0, so the values pass through unscaled.
                        default:
                            (speedMultiplier, speedUnits) = (1.0, melmevoChannel.Units);
                            break;
                    }

                    // Velocity results are rebuilt with VBoxChannel.Velocity as the standard
                    // channel, while the other branches keep the source channel's; with miles per
                    // hour, a sample of 100 becomes 100 times KilometresPerHourToMilesPerHour.
                    return (new(melmevoChannel.Name, 0, VBoxChannel.Velocity, speedUnits), data.Select(v => v * speedMultiplier).ToList());
                }

            case ParameterUnitType.ACCELERATION:
                {
                    double accelerationMultiplier;
                    string accelerationUnits;

                    switch (generalSettings.AccelerationUnits)
                    {
                        case AccelerationUnit.FeetPerSecondSquared:
                            (accelerationMultiplier, accelerationUnits) = (AccelerationConstants.GToFeetPerSecondSquared, Properties.Resources.Acceleration_F);
                            break;
                        case AccelerationUnit.MetresPerSecondSquared:
                            (accelerationMultiplier, accelerationUnits) = (AccelerationConstants.GToMetresPerSecondSquared, Properties.Resources.Acceleration_M);
                            break;
                        case AccelerationUnit.G:
                            (accelerationMultiplier, accelerationUnits) = (1.0, Properties.Resources.Acceleration_G);
                            break;
                        default:
                            (accelerationMultiplier, accelerationUnits) = (1.0, melmevoChannel.Units);
                            break;
                    }

                    return (new(melmevoChannel.Name, 0, melmevoChannel.StandardChannel, accelerationUnits), data.Select(v => v * accelerationMultiplier).ToList());
                }

            case ParameterUnitType.DISTANCE:
                {
                    double distanceMultiplier;
                    string distanceUnits;

                    switch (generalSettings.DistanceUnits)
                    {
                        case DistanceUnit.Metres:
                            (distanceMultiplier, distanceUnits) = (1.0, Properties.Resources.Distance_Metres);
                            break;
                        case DistanceUnit.Feet:
                            (distanceMultiplier, distanceUnits) = (DistanceConstants.MetresToFeet, Properties.Resources.Distance_Feet);
                            break;
                        default:
                            (distanceMultiplier, distanceUnits) = (1.0, melmevoChannel.Units);
                            break;
                    }

                    return (new(melmevoChannel.Name, 0, melmevoChannel.StandardChannel, distanceUnits), data.Select(v => v * distanceMultiplier).ToList());
                }

            default:
                return (melmevoChannel, data);
        }
    }
}
