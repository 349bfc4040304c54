/*
 * Weather conditions, several split into day and night forms, with Undefined as 0.
 */
namespace CircuitToolsV3.Implementations.Enums;

public enum WeatherTypes
{
    Undefined,
    ClearDay,
    ClearNight,
    CloudyDay,
    CloudyNight,
    FogDay,
    FogNight,
    HazeDay,
    HeavyRain,
    Rain,
    MCloudyDay,
    MCloudyNight,
    Snow,
    ThunderStorm
}
