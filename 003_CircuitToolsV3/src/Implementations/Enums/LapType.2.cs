/*
 * Kinds of lap: a normal lap, an ideal lap, multi or all laps.
 */
namespace CircuitToolsV3.Implementations.Enums;

public enum LapType
{
    Normal,
    Ideal,
    Multi,
    All
}
