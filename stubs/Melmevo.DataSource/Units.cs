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

        /// <summary>A time of day as "hh:mm:ss.ff" (seconds since midnight, wrapped to one day).</summary>
        public string ToString(IFormatProvider provider)
        {
            var (hours, minutes, seconds) = this.Split();
            return string.Format(provider, "{0:00}:{1:00}:{2:00.00}", hours, minutes, seconds);
        }

        /// <summary>A time of day as written in data files: "hhmmss.ss".</summary>
        public string ToUtcVboString()
        {
            var (hours, minutes, seconds) = this.Split();
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:00}{1:00}{2:00.00}", hours, minutes, seconds);
        }

        public override string ToString() => this.Value.ToString();

        private (int Hours, int Minutes, double Seconds) Split()
        {
            var inDay = this.Value % 86400.0;
            if (inDay < 0)
            {
                inDay += 86400.0;
            }

            // Rounded to hundredths first so 59.999 s is written as the next minute, not 60.00 s.
            inDay = Math.Round(inDay * 100.0) / 100.0;
            var hours = (int)(inDay / 3600.0) % 24;
            var minutes = (int)(inDay % 3600.0 / 60.0);
            return (hours, minutes, inDay % 60.0);
        }
    }

    /// <summary>A speed in km/h; converts to and from a plain double.</summary>
    public readonly record struct SpeedKilometresPerHour(double Value)
    {
        public static implicit operator double(SpeedKilometresPerHour value) => value.Value;

        public static implicit operator SpeedKilometresPerHour(double value) => new SpeedKilometresPerHour(value);

        public override string ToString() => this.Value.ToString();
    }
}
