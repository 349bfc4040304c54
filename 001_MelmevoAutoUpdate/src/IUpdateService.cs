namespace Melmevo.AutoUpdate;

using Acquisition;
using Domain;

/// <summary>The update pipeline: check, acquire (download and verify), apply.</summary>
public interface IUpdateService
{
    /// <summary>Scans what is installed, fetches and parses the catalogue and plans; reports CheckCompleted.</summary>
    Task<UpdatePlan> CheckAsync(IProgress<UpdateEvent>? progress, CancellationToken cancellationToken);

    /// <summary>Downloads every package of the plan into a session folder and verifies it.</summary>
    Task<DownloadedBundle> AcquireAsync(UpdatePlan plan, IProgress<UpdateEvent>? progress, CancellationToken cancellationToken);

    /// <summary>Installs the bundle; reports Completed.</summary>
    Task<InstallOutcome> ApplyAsync(DownloadedBundle bundle, IProgress<UpdateEvent>? progress, CancellationToken cancellationToken);
}
