/*
 * The analyser of opened data files (VboAnalyser), registered by App. Callers use it only through
 * the container and the messages it receives, so the contract itself has no members.
 */
namespace CircuitToolsV3.Interfaces.Classes
{
    public interface IVboAnalyser
    {
    }
}
