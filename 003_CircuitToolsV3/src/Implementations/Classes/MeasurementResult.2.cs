namespace CircuitToolsV3.Implementations.Classes;

/// <summary>
/// The <see cref="MeasurementResult"/> class.
/// </summary>
public class MeasurementResult
{
    /// <summary>
    /// Initializes a new instance of the <see cref="MeasurementResult"/> class.
    /// </summary>
    /// <param name="channel">The channel.</param>
    /// <param name="units">The units.</param>
    /// <param name="delta">The delta.</param>
    /// <param name="minimum">The minimum.</param>
    /// <param name="maximum">The maximum.</param>
    /// <param name="average">The average.</param>
    public MeasurementResult(string channel, string units, double delta, double minimum, double maximum, double average)
    {
        this.channel = channel;
        this.units = units;
        this.Delta = $"{delta:0.00}";
        this.Minimum = $"{minimum:0.00}";
        this.Maximum = $"{maximum:0.00}";
        this.Average = $"{average:0.00}";
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="MeasurementResult"/> class.
    /// </summary>
    /// <param name="channel">The channel.</param>
    /// <param name="units">The units.</param>
    public MeasurementResult(string channel, string units)
    {
        this.channel = channel;
        this.units = units;
        this.Delta = "--";
        this.Minimum = "--";
        this.Maximum = "--";
        this.Average = "--";
    }

    /// <summary>
    /// Gets the channel.
    /// </summary>
    public string Channel => channel + (!string.IsNullOrEmpty(units) ? " (" + units + ")" : string.Empty);

    /// <summary>
    /// Gets the delta.
    /// </summary>
    public string Delta { get; }

    /// <summary>
    /// Gets the minimum.
    /// </summary>
    public string Minimum { get; }

    /// <summary>
    /// Gets the maximum.
    /// </summary>
    public string Maximum { get; }

    /// <summary>
    /// Gets the average.
    /// </summary>
    public string Average { get; }

    private readonly string channel;

    private readonly string units;
}
