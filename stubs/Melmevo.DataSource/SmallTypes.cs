// A replacement written for this project: the outside data-source library cannot be had.
namespace Melmevo.DataSource
{
    using System;
    using System.Globalization;

    /// <summary>A value with its previous sample's value, for interpolating between the two.</summary>
    public readonly struct DataNowAndThen
    {
        public DataNowAndThen(double now, double then)
        {
            this.Now = now;
            this.Then = then;
        }

        public double Now { get; }

        public double Then { get; }

        /// <summary>The value a fraction of the way from then (0) to now (1).</summary>
        public double At(double fraction) => this.Then + ((this.Now - this.Then) * fraction);
    }

    /// <summary>
    /// A whole number of the video list of a data file: a file index or a sync time in
    /// milliseconds (-1 marks a sync time that is not valid).
    /// </summary>
    public readonly struct AviData : IComparable<AviData>, IEquatable<AviData>
    {
        private readonly int value;

        public AviData(int value) => this.value = value;

        public static explicit operator int(AviData data) => data.value;

        public static explicit operator AviData(int value) => new AviData(value);

        public double ToDouble(IFormatProvider provider) => this.value;

        public int CompareTo(AviData other) => this.value.CompareTo(other.value);

        public bool Equals(AviData other) => this.value == other.value;

        public override bool Equals(object obj) => obj is AviData other && this.Equals(other);

        public override int GetHashCode() => this.value;

        public override string ToString() => this.value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Lowest satellite counts that give a usable position.</summary>
    public static class Satellites
    {
        public const int Four = 4;
    }

    /// <summary>The kind of logger that wrote a data file (the text format does not say).</summary>
    public enum VBoxType
    {
        Unknown,
    }

    /// <summary>A gate definition: where it stands.</summary>
    public interface ISplitDefinition
    {
        LatitudeMinutes LatitudeMinutes { get; }

        LongitudeMinutes LongitudeMinutes { get; }
    }

    public enum SpeedUnit
    {
        KilometresPerHour,
        Kmh = KilometresPerHour,
        MilesPerHour,
        Miles = MilesPerHour,
    }

    public enum AccelerationUnit
    {
        G,
        MetresPerSecondSquared,
        FeetPerSecondSquared,
        KmhPerSec,
    }

    public enum DistanceUnit
    {
        Metres,
        Feet,
    }

    /// <summary>What kind of quantity a channel holds, for unit conversion.</summary>
    public enum ParameterUnitType
    {
        NONE,
        VELOCITY,
        ACCELERATION,
        DISTANCE,
    }

    public static class SpeedConstants
    {
        /// <summary>Miles per hour in one km/h (1 mile = 1.609344 km).</summary>
        public const double KilometresPerHourToMilesPerHour = 1.0 / 1.609344;
    }

    public static class AccelerationConstants
    {
        /// <summary>Standard gravity in m/s².</summary>
        public const double GToMetresPerSecondSquared = 9.80665;

        /// <summary>Standard gravity in ft/s².</summary>
        public const double GToFeetPerSecondSquared = 9.80665 / 0.3048;
    }

    public static class DistanceConstants
    {
        /// <summary>Feet in one metre.</summary>
        public const double MetresToFeet = 1.0 / 0.3048;
    }
}
