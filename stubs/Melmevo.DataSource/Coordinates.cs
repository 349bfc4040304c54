// A replacement written for this project: the outside data-source library cannot be had.
namespace Melmevo.DataSource
{
    using System;
    using System.Globalization;

    /// <summary>
    /// A latitude in minutes of arc (degrees × 60), north positive, as in the data files.
    /// </summary>
    public readonly struct LatitudeMinutes : IEquatable<LatitudeMinutes>
    {
        private readonly double minutes;

        public LatitudeMinutes(double minutes) => this.minutes = minutes;

        public static implicit operator double(LatitudeMinutes value) => value.minutes;

        public static implicit operator LatitudeMinutes(double minutes) => new LatitudeMinutes(minutes);

        public double ToDouble() => this.minutes;

        /// <summary>The value in minutes; the culture is only used by <see cref="ToString(IFormatProvider)"/>.</summary>
        public double ToDouble(IFormatProvider provider) => this.minutes;

        public bool Equals(LatitudeMinutes other) => this.minutes.Equals(other.minutes);

        public override bool Equals(object obj) => obj is LatitudeMinutes other && this.Equals(other);

        public override int GetHashCode() => this.minutes.GetHashCode();

        /// <summary>Degrees and decimal minutes with the hemisphere, e.g. 3090.5 → "51°30.50000'N".</summary>
        public string ToString(IFormatProvider provider) => AngleText.Format(this.minutes, 'N', 'S', provider);

        public override string ToString() => this.ToString(CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// A longitude in minutes of arc (degrees × 60), east positive. (Data files write longitudes
    /// west positive; they are turned round when a file is read.)
    /// </summary>
    public readonly struct LongitudeMinutes : IEquatable<LongitudeMinutes>
    {
        private readonly double minutes;

        public LongitudeMinutes(double minutes) => this.minutes = minutes;

        public static implicit operator double(LongitudeMinutes value) => value.minutes;

        public static implicit operator LongitudeMinutes(double minutes) => new LongitudeMinutes(minutes);

        public double ToDouble() => this.minutes;

        /// <summary>The value in minutes; the culture is only used by <see cref="ToString(IFormatProvider)"/>.</summary>
        public double ToDouble(IFormatProvider provider) => this.minutes;

        public bool Equals(LongitudeMinutes other) => this.minutes.Equals(other.minutes);

        public override bool Equals(object obj) => obj is LongitudeMinutes other && this.Equals(other);

        public override int GetHashCode() => this.minutes.GetHashCode();

        /// <summary>Degrees and decimal minutes with the hemisphere, e.g. -7.5 → "0°7.50000'W".</summary>
        public string ToString(IFormatProvider provider) => AngleText.Format(this.minutes, 'E', 'W', provider);

        public override string ToString() => this.ToString(CultureInfo.CurrentCulture);
    }

    internal static class AngleText
    {
        internal static string Format(double minutes, char positive, char negative, IFormatProvider provider)
        {
            var hemisphere = minutes < 0 ? negative : positive;
            var whole = Math.Abs(minutes);
            var degrees = Math.Floor(whole / 60.0);
            var rest = whole - (degrees * 60.0);
            return string.Format(provider, "{0:0}°{1:0.00000}'{2}", degrees, rest, hemisphere);
        }
    }
}
