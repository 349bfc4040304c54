/*
 * Copies a chart series' name, graph index and merge flag into an immutable snapshot, so later
 * changes to the series are not reflected.
 */
using Melmevo.Charts;

namespace CircuitToolsV3.Implementations.Classes;

public class DataSeriesProperties
{
    public string SeriesName { get; }

    public int GraphIndex { get; }

    public bool IsMerged { get; }

    /// <summary>
    /// Values are read once here, and because the constructor is private, Create is the only entry
    /// point.
    /// </summary>
    private DataSeriesProperties(IDataSeries iDataSeries)
    {
        string seriesName = iDataSeries.SeriesName;
        int graphIndex = iDataSeries.GraphIndex;
        bool isMerged = iDataSeries.IsMergedWithOtherIndex;

        this.SeriesName = seriesName;
        this.GraphIndex = graphIndex;
        this.IsMerged = isMerged;
    }

    public static DataSeriesProperties Create(IDataSeries iDataSeries) => new(iDataSeries);
}
