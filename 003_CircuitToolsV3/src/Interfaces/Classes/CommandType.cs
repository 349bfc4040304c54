/*
 * Names the kinds of command for a media player, from play and seek to scale.
 */
#region Using Directives

using CircuitToolsV3.Implementations.Classes;

#endregion

namespace CircuitToolsV3.Interfaces.Classes
{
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
		Scale,
	}
}
