/*
 * Receives progress start, progress update and plain signal messages. It also exposes direct
 * calls: DoInitialize takes a message and a step count, DoProgress takes a message and the current
 * step, and DoFinalize takes no arguments.
 */
using CircuitToolsV3.Implementations.Messages;
using CommunityToolkit.Mvvm.Messaging;

namespace CircuitToolsV3.Interfaces.Services;

public interface IOperationProgressService: IInitializeService, IRecipient<ProgressStartMessage>, IRecipient<ProgressUpdateMessage>, IRecipient<PlainSignalMessage>
{
    void DoInitialize(string messageText, int numberOfSteps);

    void DoProgress(string messageText, int currentStep);

    void DoFinalize();
}
