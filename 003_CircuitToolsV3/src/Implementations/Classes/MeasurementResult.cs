/*
 * Holds one channel's measurement between chart cursors as display-ready text. Numbers are
 * formatted to two decimals at construction, while the second constructor fills every value with
 * "--" for a channel with no result.
 */
namespace CircuitToolsV3.Implementations.Classes;

public class MeasurementResult
{
  private readonly string channel;
  private readonly string units;

  public MeasurementResult(string channel, string units, double delta, double minimum, double maximum, double average, double? minimumCursorValue = null, double? maximumCursorValue = null)
  {
    this.channel = channel;
    this.units = units;
    // Values are rounded for display, so 3.14159 becomes "3.14" and 2 becomes "2.00".
    this.Delta = $"{delta:0.00}";
    this.Minimum = $"{minimum:0.00}";
    this.Maximum = $"{maximum:0.00}";
    this.Average = $"{average:0.00}";
    this.MinimumCursorValue = minimumCursorValue;
    this.MaximumCursorValue = maximumCursorValue;
  }

  /// <summary>
  /// This constructor leaves both cursor values null.
  /// </summary>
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
  /// Units are appended in brackets when present, so "Speed" with "km/h" reads "Speed (km/h)", and
  /// with no units just "Speed".
  /// </summary>
  public string Channel => this.channel + (!string.IsNullOrEmpty(this.units) ? " (" + this.units + ")" : string.Empty);
  public string Delta { get; }
  public string Minimum { get; }
  public string Maximum { get; }
  public string Average { get; }
  public double? MinimumCursorValue { get; }
  public double? MaximumCursorValue { get; }
}
