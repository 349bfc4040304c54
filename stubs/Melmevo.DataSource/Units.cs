// A replacement written for this project: the outside data-source library cannot be had.
namespace Melmevo.DataSource
{
    using System;

    /// <summary>A distance in metres; converts to and from a plain double.</summary>
    public readonly record struct DistanceMetres(double Value)
    {
        public static implicit operator double(DistanceMetres value) => value.Value;

        public static implicit operator DistanceMetres(double value) => new DistanceMetres(value);

        public override string ToString() => this.Value.ToString();
    }

    /// <summary>A time in seconds; converts to and from a plain double.</summary>
    public readonly record struct TimeSeconds(double Value)
    {
        public static implicit operator double(TimeSeconds value) => value.Value;

        public static implicit operator TimeSeconds(double value) => new TimeSeconds(value);

        public override string ToString() => this.Value.ToString();
    }

    /// <summary>A speed in km/h; converts to and from a plain double.</summary>
    public readonly record struct SpeedKilometresPerHour(double Value)
    {
        public static implicit operator double(SpeedKilometresPerHour value) => value.Value;

        public static implicit operator SpeedKilometresPerHour(double value) => new SpeedKilometresPerHour(value);

        public override string ToString() => this.Value.ToString();
    }
}
