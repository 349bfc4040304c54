namespace Melmevo.AutoUpdate.Telemetry;

/// <summary>Sends the host's usage log; the update service calls it once per check.</summary>
public interface IUsageReporter
{
    Task PushAsync(CancellationToken cancellationToken);
}
