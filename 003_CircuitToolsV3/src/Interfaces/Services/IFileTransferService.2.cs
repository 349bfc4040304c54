/*
 * Declares file transfer operations: choosing a destination, scanning with an optional
 * cancellation token, transferring with optional removal of source files, and aborting. It also
 * receives ping and folder-path-changed messages.
 */
using System.Threading;
using CircuitToolsV3.Implementations.Messages;
using CommunityToolkit.Mvvm.Messaging;

namespace CircuitToolsV3.Interfaces.Services;

public interface IFileTransferService : IInitializeService, IRecipient<PingMessage>, IRecipient<FolderPathChangedMessage>
{
    void BrowseForDestination();
    void TransferFiles(bool removeSourceFiles = false);
    void AbortTransfer();

    void ScanFiles(CancellationToken? cancellationToken);
}
