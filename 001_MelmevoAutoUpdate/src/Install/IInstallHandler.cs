namespace Melmevo.AutoUpdate.Install;

using Domain;

/// <summary>Installs one kind of package; reports failure as an outcome rather than by throwing.</summary>
public interface IInstallHandler
{
    bool CanHandle(Package package);

    Task<HandlerOutcome> InstallAsync(Package package, FileInfo artifact, InstallContext context, CancellationToken ct);
}
