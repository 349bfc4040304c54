/*
 * Written for this project: the export choice that the ExportMenuStateMessage handler (joined from
 * MessageService.10.cs) switches on. Only the graph image is here; the left-out switch's map image
 * and video options have no export behind them in any file.
 */
namespace CircuitToolsV3.Implementations.Enums
{
	public enum ExportMenuOptions
	{
		Graph,
	}
}
