/*
 * Wraps a channel for display and selection. It exposes a MelmevoChannel and a MathsChannel, the
 * channel type, a display name, a checked state and a settable graph index.
 */
#region Using Directives

using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using Melmevo.DataSource;

#endregion

namespace CircuitToolsV3.Interfaces.Classes
{
	public interface IChannelWrapper
	{
		bool IsChecked { get; }
		MelmevoChannel Channel { get; }
		MathsChannel MathsChannel { get; }
		ChannelTypes ChannelType { get; }
		string DisplayName { get; }
		int GraphIndex { get; set; }
	}
}
