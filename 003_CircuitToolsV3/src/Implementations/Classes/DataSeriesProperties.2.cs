/*
 * Copies a chart data series' name, graph index and merged-with-other-index flag into get-only
 * properties once, when Create builds it, so later changes to the series aren't picked up.
 */
using Melmevo.Charts;
namespace CircuitToolsV3.Implementations.Classes;

public class DataSeriesProperties
{
	public string SeriesName { get; }
	public int GraphIndex { get; }
	public bool IsMerged { get; }

	private DataSeriesProperties(
		IDataSeries iDataSeries)
	{
		var s = iDataSeries.SeriesName;
		var g = iDataSeries.GraphIndex;
		var m = iDataSeries.IsMergedWithOtherIndex;

		SeriesName = s;
		GraphIndex = g;
		IsMerged = m;
	}

	public static DataSeriesProperties Create(
		IDataSeries iDataSeries)
	{
		var t = new DataSeriesProperties(iDataSeries);
		return t;
	}
}
