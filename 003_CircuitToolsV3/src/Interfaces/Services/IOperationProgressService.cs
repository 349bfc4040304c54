/*
 * Progress reporting for long operations. A caller can drive it through the initialise, progress
 * and finalise messenger messages, or by calling DoInitialize, DoProgress and DoFinalize directly.
 */
using CircuitToolsV3.Implementations.Messages;

namespace CircuitToolsV3.Interfaces.Services
{
    public interface IOperationProgressService :
        IInitializeService
    {
        void DoInitialize(string messageText, int numberOfSteps);
        void DoProgress(string messageText, int currentStep);
        void DoFinalize();
    }
}
