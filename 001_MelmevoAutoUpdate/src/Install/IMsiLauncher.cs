namespace Melmevo.AutoUpdate.Install;

/// <summary>Starts an installer and returns without waiting for it to finish.</summary>
public interface IMsiLauncher
{
    Task LaunchAsync(FileInfo msi, CancellationToken cancellationToken);
}
