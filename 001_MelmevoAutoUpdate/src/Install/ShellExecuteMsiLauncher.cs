/*
 * Launches the installer file through the Windows shell, as a double-click would, and returns as
 * soon as the process has started. It throws if the file is missing, if the token is already
 * cancelled, or if the shell reports that no new process was started. The returned task is always
 * already complete.
 */
using System.Diagnostics;

namespace Melmevo.AutoUpdate.Install;

/// <summary>
/// Default <see cref="IMsiLauncher"/>: <see cref="ProcessStartInfo.UseShellExecute"/> = true
/// hands the MSI to the Windows shell exactly as a double-click would.
/// </summary>
/// <remarks>
/// The launched process is not awaited: the process handle is disposed immediately and
/// success is simply "the OS reported that it started".
/// </remarks>
public sealed class ShellExecuteMsiLauncher : IMsiLauncher
{
    /// <inheritdoc/>
    public Task LaunchAsync(FileInfo msi, CancellationToken cancellationToken)
    {
        if (msi is null)
        {
            throw new ArgumentNullException(nameof(msi));
        }

        if (!msi.Exists)
        {
            // Fail before ShellExecute so the error names the missing file rather than a shell
            // error dialog.
            throw new FileNotFoundException("MSI file not found.", msi.FullName);
        }

        // Checked after the file test but before the launch; once the process starts, cancellation
        // has no effect.
        cancellationToken.ThrowIfCancellationRequested();

        var psi = new ProcessStartInfo
        {
            FileName = msi.FullName,
            UseShellExecute = true,
        };

        // Disposing releases only our handle to the process; the started installer keeps running.
        using var process = Process.Start(psi);
        // Process.Start can return null even without an error, when no new process was started, so
        // this is treated as a failed launch.
        if (process is null)
        {
            throw new InvalidOperationException(
                "Shell-executing '" + msi.FullName + "' did not start a new process. The MSI was not launched.");
        }

        // Returning here does not wait for msiexec.
        return Task.CompletedTask;
    }
}
