// A replacement written for this project: the outside data-source library cannot be had.
namespace Melmevo.DataSource
{
    using System;

    /// <summary>A position on a flat plane, in metres.</summary>
    public readonly record struct MetrePoint(double X, double Y);

    /// <summary>
    /// The origin of the flat metre grid that track positions are drawn and exported on: a
    /// latitude and longitude in minutes and the ratio (cosine of the latitude) that shrinks a
    /// minute of longitude to the length of a minute of latitude there.
    /// </summary>
    public static class BasePoint
    {
        /// <summary>Length of one minute of latitude, in metres (one nautical mile).</summary>
        public const double MetresPerMinute = 1852.0;

        public static double Latitude { get; private set; }

        public static double Longitude { get; private set; }

        public static double Ratio { get; private set; } = 1.0;

        /// <summary>Forgets the origin.</summary>
        public static void Clear()
        {
            Latitude = 0.0;
            Longitude = 0.0;
            Ratio = 1.0;
        }

        /// <summary>Sets the origin to a latitude and longitude in minutes.</summary>
        public static void Calculate(double latitudeMinutes, double longitudeMinutes)
        {
            Latitude = latitudeMinutes;
            Longitude = longitudeMinutes;
            Ratio = Math.Cos(Earth.LatitudeRadians(latitudeMinutes));
        }

        /// <summary>
        /// Metres east (X) and north (Y) of the origin for a latitude and longitude in minutes.
        /// </summary>
        public static MetrePoint ConvertLatLongToMetres(double latitudeMinutes, double longitudeMinutes)
        {
            return new MetrePoint(
                (longitudeMinutes - Longitude) * Ratio * MetresPerMinute,
                (latitudeMinutes - Latitude) * MetresPerMinute);
        }
    }
}
