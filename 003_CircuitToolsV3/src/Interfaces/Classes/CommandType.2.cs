/*
 * Commands for driving a media player, from play and seek to scale.
 */
namespace CircuitToolsV3.Interfaces.Classes;

public enum CommandType
{
    Play,
    Pause,
    Stop,
    Seek,
    NextFrame,
    Mute,
    Rate,
    MediaChanged,
    DisplayText,
    Scale
}
