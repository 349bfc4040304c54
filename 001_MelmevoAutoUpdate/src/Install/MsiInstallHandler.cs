/*
 * Installs the application package by passing the downloaded installer file to an IMsiLauncher. A
 * successful launch is reported as success with a restart pending, since the installer keeps
 * running after this returns. A launch error becomes a failed outcome, while cancellation of the
 * given token is rethrown.
 */
namespace Melmevo.AutoUpdate.Install;

using Domain;

/// <summary>
/// Launches the application MSI and reports a pending restart.
/// </summary>
/// <remarks>
/// No extraction and no DLL copy happen here: the MSI file is handed to the
/// <see cref="IMsiLauncher"/> as it is.
/// </remarks>
public sealed class MsiInstallHandler : IInstallHandler
{
    /// <summary>
    /// Defaults to ShellExecuteMsiLauncher when no launcher is supplied.
    /// </summary>
    private readonly IMsiLauncher _launcher;

    /// <summary>
    /// Initializes a new instance of the <see cref="MsiInstallHandler"/> class.
    /// </summary>
    /// <param name="launcher">The shell launcher; injected so tests can record the call.</param>
    public MsiInstallHandler(IMsiLauncher? launcher = null)
        => _launcher = launcher ?? new ShellExecuteMsiLauncher();

    /// <inheritdoc/>
    public bool CanHandle(Package package) => package.Kind == PackageKind.Application;

    /// <inheritdoc/>
    public async Task<HandlerOutcome> InstallAsync(
        Package package,
        FileInfo artifact,
        InstallContext context,
        CancellationToken ct)
    {
        // Sits outside the try, so a cancellation at this point always propagates as an exception
        // rather than becoming an outcome.
        ct.ThrowIfCancellationRequested();

        try
        {
            await _launcher.LaunchAsync(artifact, ct).ConfigureAwait(false);
            // Success means only that the launch call returned; whether the installer itself
            // succeeds is never checked.
            return new HandlerOutcome(package, Success: true, RestartPending: true);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            return new HandlerOutcome(
                package,
                Success: false,
                RestartPending: false,
                Error: new AutoUpdateError.InstallFailed(package, ex));
        }
    }
}
