/*
 * The application's status service, registered by App. No built code calls a member of it, so
 * the contract is empty; progress and status text go through IOperationProgressService and the
 * main view model.
 */
namespace CircuitToolsV3.Interfaces.Services
{
    public interface IStatusService
    {
    }
}
