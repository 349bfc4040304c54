/*
 * Two-state play or pause toggle, with Play as the zero default.
 */
namespace CircuitToolsV3.Implementations.Enums;

public enum PlayState
{
    Play,
    Pause
}
