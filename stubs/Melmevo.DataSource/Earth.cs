// A replacement written for this project: the outside data-source library cannot be had.
namespace Melmevo.DataSource
{
    using System;

    /// <summary>A position in earth-centred, earth-fixed coordinates (WGS-84), in metres.</summary>
    public readonly record struct Ecef(double X, double Y, double Z);

    /// <summary>A point on a local flat plane, in metres east and north.</summary>
    public readonly record struct GatePoint(double East, double North);

    /// <summary>
    /// WGS-84 ellipsoid sums shared by the data-source types. Latitudes are north positive and
    /// longitudes east positive, in minutes or radians.
    /// </summary>
    public static class Earth
    {
        /// <summary>Equatorial radius (semi-major axis) in metres.</summary>
        public const double SemiMajorAxis = 6378137.0;

        /// <summary>Flattening of the ellipsoid.</summary>
        public const double Flattening = 1.0 / 298.257223563;

        /// <summary>First eccentricity squared.</summary>
        public const double EccentricitySquared = Flattening * (2.0 - Flattening);

        public static double MinutesToRadians(double minutes) => minutes / 60.0 * Math.PI / 180.0;

        public static double RadiansToMinutes(double radians) => radians * 180.0 / Math.PI * 60.0;

        /// <summary>Latitude in radians from latitude minutes.</summary>
        public static double LatitudeRadians(double latitudeMinutes) => MinutesToRadians(latitudeMinutes);

        /// <summary>Longitude in radians from longitude minutes.</summary>
        public static double LongitudeRadians(double longitudeMinutes) => MinutesToRadians(longitudeMinutes);

        /// <summary>Radius of curvature in the prime vertical at a latitude (radians).</summary>
        public static double PrimeVerticalRadius(double latitude)
        {
            var s = Math.Sin(latitude);
            return SemiMajorAxis / Math.Sqrt(1.0 - (EccentricitySquared * s * s));
        }

        /// <summary>Radius of curvature along the meridian at a latitude (radians).</summary>
        public static double MeridianRadius(double latitude)
        {
            var s = Math.Sin(latitude);
            return SemiMajorAxis * (1.0 - EccentricitySquared) / Math.Pow(1.0 - (EccentricitySquared * s * s), 1.5);
        }

        /// <summary>ECEF position of a latitude/longitude (radians, longitude east positive) and height.</summary>
        public static Ecef ToEcef(double latitude, double longitude, double heightMetres)
        {
            var n = PrimeVerticalRadius(latitude);
            var cosLat = Math.Cos(latitude);
            return new Ecef(
                (n + heightMetres) * cosLat * Math.Cos(longitude),
                (n + heightMetres) * cosLat * Math.Sin(longitude),
                ((n * (1.0 - EccentricitySquared)) + heightMetres) * Math.Sin(latitude));
        }

        /// <summary>
        /// Metres east and north of a position on a plane that touches the ellipsoid along the
        /// reference latitude (radians): accurate to centimetres within a few kilometres of it.
        /// </summary>
        public static GatePoint ToPlane(double latitudeMinutes, double longitudeMinutes, double referenceLatitude)
        {
            var east = LongitudeRadians(longitudeMinutes) * PrimeVerticalRadius(referenceLatitude) * Math.Cos(referenceLatitude);
            var north = LatitudeRadians(latitudeMinutes) * MeridianRadius(referenceLatitude);
            return new GatePoint(east, north);
        }
    }
}
