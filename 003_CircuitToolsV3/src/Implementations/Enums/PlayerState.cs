/*
 * Lists the states a media player reports, from initialising to changing media.
 */
namespace CircuitToolsV3.Implementations.Enums
{
	public enum PlayerState
	{
		Initialising,
		Paused,
		Playing,
		Stopped,
		Ended,
		AwaitingRestart,
		ChangingMedia,
		Undefined,
	}
}
