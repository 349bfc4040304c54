/*
 * Computes where updater temp files go: a configured root when one is given, otherwise a fixed
 * folder under the system temp path, with one subfolder per product id. Neither method creates or
 * checks any directory.
 */
using System.IO;

namespace Melmevo.AutoUpdate.Acquisition;

/// <summary>Conventions for the on-disk layout under the temp download root.</summary>
public static class DownloadPaths
{
    /// <summary>Folder name under the host's temp directory.</summary>
    public const string DefaultFolderName = "Melmevo.AutoUpdate";

    /// <summary>
    /// Resolves the absolute root the host should use for updater temp files. The configured
    /// root wins if supplied; otherwise we fall back to <c>%TEMP%\Melmevo.AutoUpdate\</c>.
    /// </summary>
    public static string ResolveRoot(string? configuredRoot)
    {
        // Only null or an empty string counts as not configured, so a whitespace-only value is
        // returned as it is.
        if (!string.IsNullOrEmpty(configuredRoot))
        {
            return configuredRoot;
        }
        return Path.Combine(Path.GetTempPath(), DefaultFolderName);
    }

    /// <summary>
    /// Resolves a deterministic per-product sub-root under the resolved base.
    /// </summary>
    public static string ProductRoot(string? configuredRoot, string productId)
        => Path.Combine(ResolveRoot(configuredRoot), productId);
}
