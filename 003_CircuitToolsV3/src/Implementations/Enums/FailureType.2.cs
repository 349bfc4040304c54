/*
 * Kinds of failure that a failure message can report, plus None for no failure.
 */
namespace CircuitToolsV3.Implementations.Enums;

public enum FailureType
{
    None,
    ChannelsMissing,
    NotCompatibleWithExisting,
    CircuitNotRecognised,
    NoLapsDetected,
    FileNotFound,
    FileStartFinishNoLaps,
    NoValidGpsData,
}
