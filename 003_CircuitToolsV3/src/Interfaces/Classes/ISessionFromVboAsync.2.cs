/*
 * Adds sessions from a file open request message and returns a Task.
 */
using CircuitToolsV3.Implementations.Messages;
using System.Threading.Tasks;

namespace CircuitToolsV3.Interfaces.Classes;

public interface ISessionFromVboAsync
{
    Task AddSessions(FileOpenRequestMessage loadVboMessage);
}
