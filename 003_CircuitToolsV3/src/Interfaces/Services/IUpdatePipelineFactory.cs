/*
 * Supplies two separate update dialog services, one for the application and one for the circuit
 * database.
 */
using Melmevo.AutoUpdate.Wpf;

namespace CircuitToolsV3.Interfaces.Services
{
    public interface IUpdatePipelineFactory
    {
        IUpdateDialogService GetCircuitToolsDialogService();
        IUpdateDialogService GetCircuitDatabaseDialogService();
    }
}
