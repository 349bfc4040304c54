// A replacement written for this project: the outside data-source library cannot be had.
namespace Melmevo.DataSource
{
    using System;
    using Melmevo.Core;

    /// <summary>
    /// One channel of a session: its name, units, the standard channel it is (or
    /// <see cref="VBoxChannel.Unknown"/> for calculated and CAN channels) and a current value.
    /// A standard channel made without a name is named by its channel's localised name.
    /// </summary>
    public class MelmevoChannel : IEquatable<MelmevoChannel>
    {
        public MelmevoChannel()
            : this(string.Empty, 0)
        {
        }

        public MelmevoChannel(string name, double value, string units = null)
            : this(name, value, VBoxChannel.Unknown, units)
        {
        }

        public MelmevoChannel(string name, double value, VBoxChannel standardChannel, string units = null)
        {
            this.Name = string.IsNullOrEmpty(name) && standardChannel != VBoxChannel.Unknown ? standardChannel.LocalisedString() : name ?? string.Empty;
            this.Value = value;
            this.StandardChannel = standardChannel;
            this.Units = units ?? string.Empty;
        }

        public string Name { get; set; }

        public double Value { get; set; }

        public string Units { get; set; }

        public VBoxChannel StandardChannel { get; set; }

        /// <summary>A second standard channel the channel is made from (Unknown when none).</summary>
        public VBoxChannel StandardChannel2 { get; set; }

        public MelmevoChannel Clone() => (MelmevoChannel)this.MemberwiseClone();

        /// <summary>Two channels are the same channel when name and standard channel match.</summary>
        public bool Equals(MelmevoChannel other) =>
            other is not null && string.Equals(this.Name, other.Name, StringComparison.Ordinal) && this.StandardChannel == other.StandardChannel;

        public override bool Equals(object obj) => obj is MelmevoChannel other && this.Equals(other);

        public override int GetHashCode() => HashCode.Combine(this.Name, this.StandardChannel);

        public override string ToString() => this.Name;
    }
}
