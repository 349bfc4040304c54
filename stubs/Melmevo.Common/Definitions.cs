// A replacement written for this project: the outside common library cannot be had.
namespace Melmevo.Common
{
    /// <summary>Fixed texts of the data file format.</summary>
    public static class Definitions
    {
        /// <summary>Heading line of a data file's lap timing section (its gates, one a line).</summary>
        public const string Lap_Timing = "[laptiming]";
    }
}
