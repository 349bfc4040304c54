/*
 * Two-state playback toggle between playing and paused; Play is value 0.
 */
namespace CircuitToolsV3.Implementations.Enums
{
	public enum PlayState
	{
		Play,
		Pause
	}
}
