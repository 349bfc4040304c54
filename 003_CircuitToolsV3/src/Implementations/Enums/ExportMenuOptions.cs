/*
 * Written for this project: the export choices that MessageService.10.cs's ExportMenuStateMessage
 * handler switches on (image of the graph, map or session map, or a video with graph and/or map).
 */
namespace CircuitToolsV3.Implementations.Enums
{
	public enum ExportMenuOptions
	{
		Graph,
		Video,
		GraphVideo,
		FullGraphVideo,
		FullGraphMapVideo,
		Map,
		SessionMap,
		MapVideo,
		GraphMapVideo,
	}
}
