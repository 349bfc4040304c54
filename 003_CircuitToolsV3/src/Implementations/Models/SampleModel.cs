/*
 * Holds one sample's channel values. Standard channels are keyed by VBoxChannel, and the other
 * channel groups are keyed by name.
 */
using CircuitToolsV3.Interfaces.Models;
using Melmevo.DataSource;
using System.Collections.Concurrent;

namespace CircuitToolsV3.Implementations.Models
{
    public class SampleModel : ISampleModel
    {
        public SampleModel()
        {
            StandardChannels = new Dictionary<VBoxChannel, double>();
            // Name lookups in these three dictionaries ignore case, so "Speed" and "speed" are the
            // same key. Calculated channels use a concurrent dictionary so that it can be written
            // from more than one thread.
            CalculatedChannels = new ConcurrentDictionary<string, double>(StringComparer.InvariantCultureIgnoreCase);
            CanChannels = new Dictionary<string, double>(StringComparer.InvariantCultureIgnoreCase);
            MathsChannels = new Dictionary<string, double>(StringComparer.InvariantCultureIgnoreCase);
        }

        public Dictionary<VBoxChannel, double> StandardChannels { get; set; }

        public ConcurrentDictionary<string, double> CalculatedChannels { get; set; }
        public Dictionary<string, double> CanChannels { get; set; }
        public Dictionary<string, double> MathsChannels { get; set; }
        /// <summary>
        /// These two are not created by the constructor and stay null until they are assigned.
        /// </summary>
        public Dictionary<string, double> SourceCalculatedChannels { get; set; }
        public Dictionary<string, double> SourceCanChannels { get; set; }
    }
}
