/*
 * Lists stop behaviours: a plain stop, or a stop at the last or the start position.
 */
namespace CircuitToolsV3.Implementations.Enums
{
	public enum StopState
	{
		Stop,
		LastPosition,
		StartPosition,
	}
}
