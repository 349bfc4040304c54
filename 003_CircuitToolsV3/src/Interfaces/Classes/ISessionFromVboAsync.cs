/*
 * Declares two interfaces with the same signature for adding sessions from a LoadVboMessage, plus
 * one for generating sectors across all sessions.
 */
#region Using Directives

using System.Threading.Tasks;
using CircuitToolsV3.Implementations.Messages;

#endregion

namespace CircuitToolsV3.Interfaces.Classes
{
	public interface ISessionFromVboAsync
	{
		Task AddSessions(LoadVboMessage loadVboMessage);
	}

	public interface ISessionFromVboSync
	{
		Task AddSessions(LoadVboMessage loadVboMessage);
	}

	public interface ISectorGenerator
	{
		void ForAllSessions();
	}
}
