/*
 * Installs a plugin package by copying its file into the product's plugin directory under a
 * temporary name, then swapping it into place. An existing file is replaced, and a missing one is
 * created by a move. A sharing or lock error is reported as a failure with a restart pending, so
 * the caller can retry after the host releases the DLL. Every other error, including a missing
 * plugin directory, is reported as a plain failure.
 */
namespace Melmevo.AutoUpdate.Install;

using Domain;

/// <summary>
/// Copies a plugin DLL into the product's plugin directory.
/// </summary>
/// <remarks>
/// <para>
/// Copy semantics:
/// </para>
/// <list type="bullet">
///   <item><description>Write to a sibling <c>.installing</c> temp file first.</description></item>
///   <item><description>Swap an existing DLL with <see cref="File.Replace(string, string, string)"/>; the
///   temp file wins under the real DLL&#x2019;s name.</description></item>
/// </list>
/// <para>
/// A held DLL (host process still loaded it) surfaces as a failed outcome flagged
/// <see cref="HandlerOutcome.RestartPending"/>; per-artifact failure does not stop other packages.
/// </para>
/// </remarks>
public sealed class PluginCopyHandler : IInstallHandler
{
    /// <inheritdoc/>
    public bool CanHandle(Package package) => package.Kind == PackageKind.Plugin;

    /// <inheritdoc/>
    public Task<HandlerOutcome> InstallAsync(
        Package package,
        FileInfo artifact,
        InstallContext context,
        CancellationToken ct)
    {
        // Checked before the try and returned directly, not thrown, so HandlerApplier records it
        // like any other failed outcome.
        if (context.Product.PluginDirectory is null)
        {
            return Task.FromResult(new HandlerOutcome(
                package,
                Success: false,
                RestartPending: false,
                Error: new AutoUpdateError.InstallFailed(
                    package,
                    new InvalidOperationException(
                        "Product has no PluginDirectory configured; cannot install plugin DLLs."))));
        }

        try
        {
            ct.ThrowIfCancellationRequested();

            var destDir = context.Product.PluginDirectory;
            // Create does nothing if the directory already exists.
            destDir.Create();

            // The target name comes from the last segment of the artifact URI path. For example,
            // ".../plugins/Foo.dll" gives "Foo.dll", while a URI ending in "/" gives an empty name
            // and falls back to the package id plus ".dll".
            var fileName = Path.GetFileName(package.ArtifactUri.LocalPath);
            if (string.IsNullOrEmpty(fileName))
            {
                fileName = package.Id + ".dll";
            }

            var destination = Path.Combine(destDir.FullName, fileName);
            // The temp file sits beside the destination, in the same directory, so the final
            // replace or move stays within one folder.
            var temp = destination + ".installing";

            // Overwrite is allowed so that a temp file left by an earlier interrupted attempt does
            // not block this one.
            File.Copy(artifact.FullName, temp, overwrite: true);

            // A previous host still holds the real DLL → the overwrite below throws
            // (sharing / lock violation). Do not remove an existing file first:
            // that would orphan the plugin entirely on lock contention.
            if (File.Exists(destination))
            {
                // A null backup name means the old DLL is not kept.
                File.Replace(temp, destination, destinationBackupFileName: null);
            }
            else
            {
                File.Move(temp, destination);
            }

            // Success still reports a restart pending, because a copy of the plugin that is
            // already loaded keeps running until the host restarts.
            return Task.FromResult(new HandlerOutcome(package, Success: true, RestartPending: true));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (IOException ex) when (IsFileLockError(ex))
        {
            // Only lock and sharing errors set RestartPending on failure; any other IO error falls
            // through to the general handler below.
            return Task.FromResult(new HandlerOutcome(
                package,
                Success: false,
                RestartPending: true,
                Error: new AutoUpdateError.InstallFailed(package, ex)));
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

    /// <summary>
    /// Keeps the low 16 bits of HResult, the part that holds the Win32 error code, and compares
    /// only those.
    /// </summary>
    private static bool IsFileLockError(IOException ex)
    {
        // ERROR_SHARING_VIOLATION = 0x20, ERROR_LOCK_VIOLATION = 0x21
        var code = ex.HResult & 0xFFFF;
        return code is 0x20 or 0x21;
    }
}
