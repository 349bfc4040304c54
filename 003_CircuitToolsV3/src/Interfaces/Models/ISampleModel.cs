/*
 * Holds one sample's values in a dictionary per channel kind: VBoxChannel keys for standard
 * channels, string keys for the rest. Only CalculatedChannels is concurrent, so it alone is built
 * for writes from several threads.
 */
using CircuitToolsV3.Implementations.Models;
using Melmevo.DataSource;
using System.Collections.Concurrent;

namespace CircuitToolsV3.Interfaces.Models;
public interface ISampleModel
{
    Dictionary<VBoxChannel, double> StandardChannels { get; set; } 
    ConcurrentDictionary<string, double> CalculatedChannels { get; set; }    
    Dictionary<string, double> CanChannels { get; set; }         
    Dictionary<string, double> MathsChannels { get; set; }
    Dictionary<string, double> SourceCalculatedChannels { get; set; }
    Dictionary<string, double> SourceCanChannels { get; set; }
}
