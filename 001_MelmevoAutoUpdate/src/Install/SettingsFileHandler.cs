/*
 * Installs a settings package by copying its file to a path chosen by a host-supplied resolver.
 * Before overwriting an existing file, it saves a .bak copy of it. When the package metadata sets
 * doNotOverwrite to "true", an existing file is left alone. A missing destination is always
 * written, even with that flag set.
 */
namespace Melmevo.AutoUpdate.Install;

using Domain;

/// <summary>
/// Copies a settings template to a deployer-specified path, honouring the per-package
/// <c>doNotOverwrite</c> metadata flag.
/// </summary>
/// <remarks>
/// When the destination exists, overwrites the file after copying the original to
/// <c>&lt;destination&gt;.bak</c>. <c>doNotOverwrite=true</c> skips existing destinations.
/// </remarks>
public sealed class SettingsFileHandler : IInstallHandler
{
    /// <summary>
    /// Called once per install; any exception it throws, including a bad path, becomes a failed
    /// outcome.
    /// </summary>
    private readonly Func<Package, InstallContext, FileInfo> _targetResolver;

    /// <summary>
    /// Initializes a new instance of the <see cref="SettingsFileHandler"/> class.
    /// </summary>
    /// <param name="targetResolver">
    /// Resolves the absolute destination for a settings package; supplied by the host.
    /// </param>
    public SettingsFileHandler(Func<Package, InstallContext, FileInfo> targetResolver)
        => _targetResolver = targetResolver ?? throw new ArgumentNullException(nameof(targetResolver));

    /// <inheritdoc/>
    public bool CanHandle(Package package) => package.Kind == PackageKind.SettingsFile;

    /// <inheritdoc/>
    public Task<HandlerOutcome> InstallAsync(
        Package package,
        FileInfo artifact,
        InstallContext context,
        CancellationToken ct)
    {
        // Sits outside the try, so a cancellation at this point always propagates rather than
        // becoming an outcome.
        ct.ThrowIfCancellationRequested();

        try
        {
            var target = _targetResolver(package, context);

            // Only the value "true", in any letter case, skips the write; a missing key or any
            // other value, such as "1" or "yes", allows overwriting.
            var doNotOverwrite = package.Metadata.TryGetValue("doNotOverwrite", out var raw) &&
                                 string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase);

            // FileInfo may hold stale state from when the resolver built it, so the file is
            // refreshed before Exists is read.
            target.Refresh();

            if (target.Exists && doNotOverwrite)
            {
                // A skipped file still counts as success, so the run shows no failure for a file
                // that was left alone on purpose.
                return Task.FromResult(new HandlerOutcome(package, Success: true, RestartPending: false));
            }

            // Makes sure the parent folder exists for a first-time write; Directory is null only
            // for a root path.
            target.Directory?.Create();

            if (target.Exists)
            {
                // Overwriting means only the most recent original is kept as .bak; earlier backups
                // are lost.
                File.Copy(target.FullName, target.FullName + ".bak", overwrite: true);
            }

            File.Copy(artifact.FullName, target.FullName, overwrite: true);

            return Task.FromResult(new HandlerOutcome(package, Success: true, RestartPending: false));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            return Task.FromResult(new HandlerOutcome(
                package,
                Success: false,
                RestartPending: false,
                Error: new AutoUpdateError.InstallFailed(package, ex)));
        }
    }
}
