/*
 * Sector generation exposed as one parameterless call, ForAllSessions.
 */
namespace CircuitToolsV3.Interfaces.Classes;

public interface ISectorGenerator
{
    void ForAllSessions();
}
