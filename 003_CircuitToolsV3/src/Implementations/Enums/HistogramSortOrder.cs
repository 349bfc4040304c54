/*
 * Picks ascending or descending order for sorting histogram entries.
 */
namespace CircuitToolsV3.Implementations.Enums
{
	public enum HistogramSortOrder
	{
		Ascending,
		Descending,
	}
}
