// A replacement written for this project: the outside data-modelling library cannot be had.
namespace Melmevo.DataModelling
{
    /// <summary>A distance, made from metres, readable in other units.</summary>
    public readonly struct Distance
    {
        private Distance(double metres) => this.Metres = metres;

        public double Metres { get; }

        public double Kilometres => this.Metres / 1000.0;

        /// <summary>A distance of so many metres.</summary>
        public static explicit operator Distance(double metres) => new Distance(metres);
    }
}
