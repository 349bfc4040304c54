using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using Melmevo.DataSource;

namespace CircuitToolsV3.Implementations.Classes;

/// <summary>
/// A holder for some volatile data used by the parsers.
/// </summary>
public class MathsChannelsProcessingData : IMathsChannelsProcessingData
{
    /// <summary>
    /// Gets or sets the Utc.
    /// </summary>
    public double Utc { get; set; }

    /// <summary>
    /// An <see cref="ISampleModel"/> that stores the sampled value of any channel accumulated the previous cell where measure has changed.
    /// </summary>
    public ISampleModel AccumulationSampleModel { get; set; } = IServiceHelper.GetService<ISampleModel>();

    /// <summary>
    /// An <see cref="ISampleModel"/> that stores the sampled value of any channel integrated the previous cell where measure has changed.
    /// </summary>
    public ISampleModel IntegrationSampleModel { get; set; } = IServiceHelper.GetService<ISampleModel>();

    /// <summary>
    /// An <see cref="ISampleModel"/> that stores the sampled value of any channel the previous cell where measure has changed.
    /// </summary>
    public ISampleModel PreviousSampleModel { get; set; } = IServiceHelper.GetService<ISampleModel>();

    /// <summary>
    /// The <see cref="List{T}"/> of <see cref="MelmevoChannel"/> for maths channels, required for sourcing the previous value in maths channels with integration and accumulation.
    /// </summary>
    public List<MelmevoChannel> ChannelsForProcessing { get; set; } = [];

    /// <summary>
    /// A <see cref="List{T}"/> of channel keys for channels that use the previous sample.
    /// </summary>
    public List<string> UsesPreviousSample { get; set; } = [];

    /// <summary>
    /// A <see cref="List{T}"/> of channel keys for channels that use accumulation.
    /// </summary>
    public List<string> UsesAccumulationSample { get; set; } = [];

    /// <summary>
    /// A <see cref="List{T}"/> of channel keys for channels that use integration.
    /// </summary>
    public List<string> UsesIntegrationSample { get; set; } = [];

    /// <summary>
    /// Gets or sets a <see cref="Dictionary{TKey,TValue}"/> of channel instantaneous values before special cell processing.
    /// </summary>
    public Dictionary<string, double> RawValues { get; set; } = [];

    /// <summary>
    /// Gets or sets a value indicating whether the IsInitialised property is true;
    /// </summary>
    public bool IsInitialised { get; set; }

    /// <summary>
    /// Resets none nullable properties, ready for reuse.
    /// </summary>
    public void Reset()
    {
        this.AccumulationSampleModel = IServiceHelper.GetService<ISampleModel>();
        this.IntegrationSampleModel = IServiceHelper.GetService<ISampleModel>();
        this.PreviousSampleModel = IServiceHelper.GetService<ISampleModel>();
        ChannelsForProcessing.Clear();
        UsesAccumulationSample.Clear();
        UsesIntegrationSample.Clear();
        UsesPreviousSample.Clear();
        Utc = 0.0;
        RawValues.Clear();
        IsInitialised = false;
    }
}
