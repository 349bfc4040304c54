/*
 * Stop behaviours: a plain stop, the last position or the start position.
 */
namespace CircuitToolsV3.Implementations.Enums;

public enum StopState
{
    Stop,
    LastPosition,
    StartPosition,
}
