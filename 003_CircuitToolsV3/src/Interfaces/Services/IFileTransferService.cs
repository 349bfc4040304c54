/*
 * Transfers files to a destination folder, optionally removing the sources. It offers browse,
 * scan, abort and seeding of an empty destination path, and handles two message types.
 */
using CircuitToolsV3.Implementations.Messages;
using CommunityToolkit.Mvvm.Messaging;

namespace CircuitToolsV3.Interfaces.Services;
public interface IFileTransferService : IInitializeService
{
    void BrowseForDestination();    
    void TransferFiles(bool removeSourceFiles = false);   
    void AbortTransfer();   
    void ScanFiles(CancellationToken? cancellationToken);   
    void SeedDestinationFolderPathIfEmpty();
}
