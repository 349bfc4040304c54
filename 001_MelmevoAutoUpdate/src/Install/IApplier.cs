namespace Melmevo.AutoUpdate.Install;

using Acquisition;
using Domain;

/// <summary>Installs a downloaded bundle.</summary>
public interface IApplier
{
    Task<InstallOutcome> ApplyAsync(
        DownloadedBundle bundle,
        InstallContext context,
        IProgress<UpdateEvent>? progress,
        CancellationToken cancellationToken);
}
