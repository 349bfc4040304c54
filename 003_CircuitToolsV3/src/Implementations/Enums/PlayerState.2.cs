/*
 * Lifecycle states that a media player reports through its State property.
 */
namespace CircuitToolsV3.Implementations.Enums;

public enum PlayerState
{
    Initialising,
    Paused,
    Playing,
    Stopped,
    Ended,
    AwaitingRestart,
    ChangingMedia,
    Undefined
}
