// A replacement written for this project: the outside data-types library cannot be had.
namespace Melmevo.DataTypes
{
    using System.Numerics;

    /// <summary>A closed interval from <see cref="Min"/> to <see cref="Max"/>.</summary>
    public readonly struct Range<T> : IEquatable<Range<T>>
        where T : INumber<T>
    {
        public Range(T min, T max)
        {
            this.Min = min;
            this.Max = max;
        }

        public T Min { get; }

        public T Max { get; }

        /// <summary>Max − Min.</summary>
        public T Width => this.Max - this.Min;

        /// <summary>True when the value lies between Min and Max, both included.</summary>
        public bool Contains(T value) => value >= this.Min && value <= this.Max;

        public bool Equals(Range<T> other) => this.Min == other.Min && this.Max == other.Max;

        public override bool Equals(object obj) => obj is Range<T> other && this.Equals(other);

        public override int GetHashCode() => HashCode.Combine(this.Min, this.Max);

        public override string ToString() => $"[{this.Min}, {this.Max}]";
    }
}
