/*
 * Picks whether a speed check looks at a minimum or a maximum.
 */
namespace CircuitToolsV3.Implementations.Enums;

public enum SpeedChecks
{
    Minimum,
    Maximum
}
