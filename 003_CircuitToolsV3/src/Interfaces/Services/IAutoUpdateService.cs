/*
 * Checks for updates on request, and also handles UserInitiatedChangeMessage messages and an Initialize call.
 */
using CircuitToolsV3.Implementations.Messages;
using CommunityToolkit.Mvvm.Messaging;

namespace CircuitToolsV3.Interfaces.Services;
public interface IAutoUpdateService : IInitializeService
{
    Task<bool> CheckForUpdatesAsync(bool userInitiated);
}
