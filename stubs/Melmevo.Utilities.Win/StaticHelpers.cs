// Plain stand-in written for this project: unit constants for positions kept in arc minutes.
namespace Melmevo.Utilities.Win;

public static class StaticHelpers
{
    /// <summary>One arc minute of latitude, in degrees.</summary>
    public const double LatitudeArcMinuteInDegrees = 1.0 / 60.0;

    /// <summary>One arc minute of longitude, in degrees.</summary>
    public const double LongitudeArcMinuteInDegrees = 1.0 / 60.0;
}
