/*
 * Installs an MSI update so that the running program can be replaced and then restarted. It writes
 * a PowerShell helper script to the temp folder, starts it hidden, and waits up to 3 seconds for
 * the script to create a sentinel file showing that it ran. The helper waits for this process to
 * exit and runs msiexec passively. It relaunches the program on exit code 0 or 3010, then deletes
 * its sentinel and its own script. If the helper never signals, its files are removed and the
 * install falls back to ShellExecuteMsiLauncher.
 */
using System.Diagnostics;
using System.IO;
using Melmevo.AutoUpdate.Install;
using Melmevo.Utilities;

namespace CircuitToolsV3.Implementations.Classes.AutoUpdate;

internal sealed class Ct3RestartingMsiLauncher : IMsiLauncher
{
    private const string HelperFilePrefix = "ct3-update-";
    private static readonly TimeSpan HelperStartTimeout = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan HelperStartPollInterval = TimeSpan.FromMilliseconds(100);

    public async Task LaunchAsync(FileInfo msi, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(msi);
        if (!msi.Exists)
        {
            throw new FileNotFoundException("MSI file not found.", msi.FullName);
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Clears scripts and sentinels left by earlier runs whose helper never deleted them; this
        // runs before the new script is written, so the new script is not touched.
        CleanupOrphanedHelpers(Path.GetTempPath());

        int ct3Pid = Environment.ProcessId;
        // The helper relaunches this exact path, so the method throws when it is unknown rather
        // than installing with no way to restart.
        string ct3ExePath = Environment.ProcessPath
            ?? throw new InvalidOperationException("Could not determine CT3 executable path for relaunch.");

        string tempDir = Path.GetTempPath();
        // A GUID in N format (32 hex digits) makes each run's name unique while still matching the
        // cleanup pattern ct3-update-*.ps1.
        string scriptPath = Path.Combine(tempDir, $"{HelperFilePrefix}{Guid.NewGuid():N}.ps1");
        // Same base name with a .started extension, so the second cleanup pattern finds leftover
        // sentinels too.
        string sentinelPath = Path.ChangeExtension(scriptPath, ".started");

        File.WriteAllText(
            scriptPath,
            BuildHelperScript(ct3Pid, msi.FullName, ct3ExePath, scriptPath, sentinelPath));

        RLLogger.GetLogger().LogShortMessage(
            $"Ct3RestartingMsiLauncher: spawning helper {scriptPath} (PID {ct3Pid}, MSI {msi.FullName})");

        // A true result means only that the helper reached its first step; msiexec runs after this
        // process exits, so LaunchAsync returns before the install happens.
        bool helperStarted = await TryStartHelperAsync(scriptPath, sentinelPath, cancellationToken).ConfigureAwait(false);
        if (!helperStarted)
        {
            RLLogger.GetLogger().LogShortMessage(
                "Ct3RestartingMsiLauncher: helper did not start; falling back to ShellExecuteMsiLauncher");
            TryDeleteQuietly(scriptPath);
            TryDeleteQuietly(sentinelPath);
            await new ShellExecuteMsiLauncher().LaunchAsync(msi, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns true once the sentinel appears. Returns false if powershell fails to start, exits
    /// before signalling, or stays silent for the whole timeout; 3 seconds at 100 ms intervals
    /// gives about 30 checks. Cancellation during a delay throws instead of returning false.
    /// </summary>
    private static async Task<bool> TryStartHelperAsync(string scriptPath, string sentinelPath, CancellationToken cancellationToken)
    {
        var psi = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = $"-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{scriptPath}\"",
            UseShellExecute = false,
            CreateNoWindow = true
        };

        Process? process;
        try
        {
            process = Process.Start(psi);
        }
        catch (Exception ex)
        {
            RLLogger.GetLogger().LogShortMessage(
                $"Ct3RestartingMsiLauncher: powershell.exe failed to launch: {ex.Message}");
            return false;
        }

        if (process is null)
        {
            return false;
        }

        using Process helperProcess = process;

        TimeSpan elapsed = TimeSpan.Zero;
        // Elapsed counts only the delay time, not the time spent in checks, so the real wait can
        // run slightly past 3 seconds.
        while (elapsed < HelperStartTimeout)
        {
            if (File.Exists(sentinelPath))
            {
                return true;
            }

            if (process.HasExited)
            {
                return false;
            }

            await Task.Delay(HelperStartPollInterval, cancellationToken).ConfigureAwait(false);
            elapsed += HelperStartPollInterval;
        }

        // A final check catches a sentinel written during the last delay, before a timeout leads
        // to a kill.
        if (File.Exists(sentinelPath))
        {
            return true;
        }

        // Stops a helper that started late, so it cannot go on to wait for this process and run
        // msiexec alongside the fallback launcher.
        KillIfRunning(process);
        return false;
    }

    private static void KillIfRunning(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                process.Kill();
            }
        }
        catch
        {
            // The helper may have exited between the HasExited check and Kill;
            // either way there is nothing more to do and the caller still wants the false return.
        }
    }

    /// <summary>
    /// A failure to delete a single file is swallowed, while a failure to enumerate the directory
    /// is logged once and ends the cleanup.
    /// </summary>
    internal static void CleanupOrphanedHelpers(string tempDirectory)
    {
        try
        {
            foreach (string path in Directory.EnumerateFiles(tempDirectory, $"{HelperFilePrefix}*.ps1"))
            {
                TryDeleteQuietly(path);
            }

            // Sentinels would otherwise persist forever, so remove them along with the scripts.
            foreach (string path in Directory.EnumerateFiles(tempDirectory, $"{HelperFilePrefix}*.started"))
            {
                TryDeleteQuietly(path);
            }
        }
        catch (Exception ex)
        {
            RLLogger.GetLogger().LogShortMessage(
                $"Ct3RestartingMsiLauncher: orphan cleanup failed: {ex.Message}");
        }
    }

    private static void TryDeleteQuietly(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Every path is escaped before it is placed in a single-quoted PowerShell string. The sentinel
    /// is the script's first action, so the parent sees the start before the script blocks waiting
    /// for the PID to exit.
    /// </summary>
    internal static string BuildHelperScript(int ct3Pid, string msiPath, string exePath, string scriptPath, string sentinelPath)
    {
        msiPath = EscapeForPowerShellQuote(msiPath);
        exePath = EscapeForPowerShellQuote(exePath);
        scriptPath = EscapeForPowerShellQuote(scriptPath);
        sentinelPath = EscapeForPowerShellQuote(sentinelPath);

        // Exit code 3010 is the Windows Installer code for success with a reboot required, so both
        // it and 0 trigger the relaunch. The MSI path is also wrapped in double quotes so msiexec
        // receives it as one argument even when it contains spaces.
        return $@"$ErrorActionPreference = 'Continue'
New-Item -Path '{sentinelPath}' -ItemType File -Force | Out-Null
$log = Join-Path $env:TEMP 'ct3-update.log'
function Write-Step($msg) {{
    ""[$(Get-Date -Format o)] $msg"" | Out-File -FilePath $log -Append -Encoding utf8
}}

Write-Step ""Waiting for CT3 PID {ct3Pid} to exit""
try {{
    $proc = Get-Process -Id {ct3Pid} -ErrorAction Stop
    $proc.WaitForExit()
}} catch {{
    Write-Step ""PID {ct3Pid} already gone or inaccessible: $($_.Exception.Message)""
}}

Write-Step 'Launching msiexec /passive'
$msiProc = Start-Process -FilePath 'msiexec.exe' -ArgumentList @('/i', '""{msiPath}""', '/passive') -Wait -PassThru
$code = if ($msiProc) {{ $msiProc.ExitCode }} else {{ -1 }}
Write-Step ""msiexec exited with code $code""

if ($code -eq 0 -or $code -eq 3010) {{
    Write-Step 'Relaunching CT3'
    Start-Process -FilePath '{exePath}'
}} else {{
    Write-Step 'MSI did not succeed; CT3 will not be relaunched'
}}

Remove-Item -LiteralPath '{sentinelPath}' -ErrorAction SilentlyContinue
Remove-Item -LiteralPath '{scriptPath}' -ErrorAction SilentlyContinue";
    }

    /// <summary>
    /// Doubling a single quote escapes it inside a PowerShell single-quoted literal, so it's
    /// becomes it''s.
    /// </summary>
    private static string EscapeForPowerShellQuote(string value) => value.Replace("'", "''");
}
