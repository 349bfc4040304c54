/*
 * Per-run state for maths channel processing. It holds three sample model slots, each paired with
 * a list of names that use it. It also holds the channels to process, a time value, raw values
 * keyed by name and an initialised flag.
 */
using Melmevo.DataSource;
using CircuitToolsV3.Interfaces.Models;
using System.Collections.Generic;

namespace CircuitToolsV3.Interfaces.Classes;

public interface IMathsChannelsProcessingData
{
    ISampleModel AccumulationSampleModel { get; set; }
    ISampleModel IntegrationSampleModel { get; set; }
    ISampleModel PreviousSampleModel { get; set; }
    List<MelmevoChannel> ChannelsForProcessing { get; set; }
    List<string> UsesPreviousSample { get; set; }
    List<string> UsesAccumulationSample { get; set; }
    List<string> UsesIntegrationSample { get; set; }
    double Utc { get; set; }
    Dictionary<string, double> RawValues { get; set; }
    bool IsInitialised { get; set; }
    void Reset();
}
