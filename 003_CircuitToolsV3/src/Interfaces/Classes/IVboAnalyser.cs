/*
 * The analyser of opened data files (VboAnalyser), registered by App. Callers use it only through
 * the container and the messages it receives, so the contract itself has no members; App's
 * InitializeServices finds it through IInitializeService and starts its message registration.
 */
using CircuitToolsV3.Interfaces.Services;

namespace CircuitToolsV3.Interfaces.Classes
{
    public interface IVboAnalyser : IInitializeService
    {
    }
}
