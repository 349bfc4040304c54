// A replacement written for this project: the outside geodetics library cannot be had.
namespace Melmevo.Geodetics
{
    using System;

    /// <summary>
    /// A position on the WGS-84 ellipsoid: latitude (north positive) and longitude (east positive)
    /// in radians, and altitude in metres above the ellipsoid.
    /// </summary>
    public readonly struct Geodetic : IEquatable<Geodetic>
    {
        public Geodetic(double latitude, double longitude, double altitude)
        {
            this.Latitude = latitude;
            this.Longitude = longitude;
            this.Altitude = altitude;
        }

        /// <summary>Latitude in radians.</summary>
        public double Latitude { get; }

        /// <summary>Longitude in radians.</summary>
        public double Longitude { get; }

        /// <summary>Altitude in metres.</summary>
        public double Altitude { get; }

        /// <summary>A position from latitude and longitude in degrees.</summary>
        public static Geodetic FromDegrees(double latitude, double longitude, double altitude = 0.0) =>
            new Geodetic(latitude.ToRadians(), longitude.ToRadians(), altitude);

        public bool Equals(Geodetic other) =>
            this.Latitude.Equals(other.Latitude) && this.Longitude.Equals(other.Longitude) && this.Altitude.Equals(other.Altitude);

        public override bool Equals(object obj) => obj is Geodetic other && this.Equals(other);

        public override int GetHashCode() => HashCode.Combine(this.Latitude, this.Longitude, this.Altitude);

        public override string ToString() => FormattableString.Invariant($"{this.Latitude.ToDegrees():0.000000}°, {this.Longitude.ToDegrees():0.000000}°, {this.Altitude:0.0} m");
    }

    public static class AngleExtensions
    {
        /// <summary>Degrees to radians.</summary>
        public static double ToRadians(this double degrees) => degrees * Math.PI / 180.0;

        /// <summary>Radians to degrees.</summary>
        public static double ToDegrees(this double radians) => radians * 180.0 / Math.PI;
    }
}
