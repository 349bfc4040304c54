/*
 * Fulfils the updater's usage-reporting hook by pushing the licensing library's usage log
 * synchronously, with both arguments null.
 */
using Melmevo.AutoUpdate.Telemetry;
using Melmevo.Licensing;

namespace CircuitToolsV3.Implementations.Classes.AutoUpdate;

internal sealed class SoftwareUsageReporter : IUsageReporter
{
    public Task PushAsync(CancellationToken cancellationToken)
    {
        SoftwareUsageLogger.Instance.Push(null, null);
        return Task.CompletedTask;
    }
}
