using System.Diagnostics;
using System.Reflection;
using Melmevo.AutoUpdate.Domain;
using Melmevo.AutoUpdate.Inventory;
using Melmevo.Utilities;

namespace CircuitToolsV3.Implementations.Classes.AutoUpdate;

internal sealed class Ct3FileVersionScanner : IInventoryScanner
{
    public Task ContributeAsync(ProductDefinition product, InventoryBuilder builder, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(builder);

        // ProcessPath is tried first and the entry assembly's location is the fallback; if both
        // are missing, the version is left unset and only a log line is written.
        string? exePath = Environment.ProcessPath ?? Assembly.GetEntryAssembly()?.Location;
        if (string.IsNullOrEmpty(exePath))
        {
            RLLogger.GetLogger().LogShortMessage("Ct3FileVersionScanner: could not resolve CT3 executable path");
            return Task.CompletedTask;
        }

        try
        {
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(exePath);
            builder.Application = new Version(
                info.FileMajorPart,
                info.FileMinorPart,
                info.FileBuildPart,
                info.FilePrivatePart);
        }
        catch (Exception ex)
        {
            // A failure to read the version resource is logged and the builder keeps whatever
            // version it had.
            RLLogger.GetLogger().LogException(ex);
        }

        return Task.CompletedTask;
    }
}
