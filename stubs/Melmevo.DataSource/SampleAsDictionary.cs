// A replacement written for this project: the outside data-source library cannot be had.
namespace Melmevo.DataSource
{
    using System.Collections.Generic;

    /// <summary>One sample of a data file, its values keyed by channel.</summary>
    public class SampleAsDictionary
    {
        public Dictionary<VBoxChannel, double> StandardChannels { get; set; } = new Dictionary<VBoxChannel, double>();

        /// <summary>Values of the calculated channels (elapsed time, distance), keyed by name.</summary>
        public Dictionary<string, double> CalculatedChannels { get; set; } = new Dictionary<string, double>();

        /// <summary>Values of the other (CAN, analogue) channels, keyed by name.</summary>
        public Dictionary<string, double> CanChannels { get; set; } = new Dictionary<string, double>();
    }
}
