using System.Collections.Concurrent;
using System.Collections.Generic;
using Melmevo.DataSource;

namespace CircuitToolsV3.Interfaces.Models;

public interface ISampleModel
{
    Dictionary<VBoxChannel, double> StandardChannels { get; set; }
    ConcurrentDictionary<string, double> CalculatedChannels { get; set; }
    Dictionary<string, double> CanChannels { get; set; }
    Dictionary<string, double> MathsChannels { get; set; }

    /// <summary>
    /// This is a single point snapshot of the calculated channels.
    /// It holds a reference to the source dictionary and is updated before use to check for null expresions
    /// </summary>
    Dictionary<string, double> SourceCalculatedChannels { get; set; }
    Dictionary<string, double> SourceCanChannels { get; set; }
}
