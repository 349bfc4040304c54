// Plain stand-in written for this project: the usage-telemetry logger. Records are kept in memory
// only and Push discards them: nothing is sent anywhere. It checks no licence.
namespace Melmevo.Licensing;

public sealed class SoftwareUsageLogger
{
    private readonly List<UsageRecord> pending = new();
    private readonly object gate = new();

    private SoftwareUsageLogger()
    {
    }

    public static SoftwareUsageLogger Instance { get; } = new();

    public void Log(string productIdentifier, string projectIdentifier, string versionInformation, string additionalInformation, string installationId, string serialNumber = null)
    {
        lock (gate)
            pending.Add(new UsageRecord(DateTime.UtcNow, productIdentifier, projectIdentifier, versionInformation, additionalInformation, installationId, serialNumber));
    }

    /// <summary>Empties the queue without sending it (the stand-in has no telemetry server).</summary>
    public void Push(string serverAddress, Action<bool> completed)
    {
        lock (gate)
            pending.Clear();
        completed?.Invoke(false);
    }
}

public sealed record UsageRecord(DateTime TimeUtc, string ProductIdentifier, string ProjectIdentifier, string VersionInformation,
    string AdditionalInformation, string InstallationId, string SerialNumber);
