namespace CircuitToolsV3.Implementations.Classes;

/// <summary>
/// A simple data object to hold items for the report graphs.
/// </summary>
public class ReportGraphDataItem(string groupKey, double value)
{
    public string GroupKey { get; set; } = groupKey;

    public double Value { get; set; } = value;
}
