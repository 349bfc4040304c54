/*
 * Ranks a corner insight as none, amber or red, with values rising from 0 to 2.
 */
namespace CircuitToolsV3.Implementations.Enums
{
	public enum CornerInsightSeverity
	{
		None = 0,
		Amber = 1,
		Red = 2,
	}
}
