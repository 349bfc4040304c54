/*
 * Starts LibVLC on a thread-pool task as soon as the object is built, so callers await
 * EnsureInitializedAsync before reading Instance. Any startup failure is logged and stored instead
 * of thrown, then rethrown wrapped by Instance and EnsureInitializedAsync. Startup compares the
 * file version of libvlc.dll beside the entry assembly with the version saved on the previous run.
 * When they differ, it asks LibVLC to reset its plugin cache, then saves the current version.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using LibVLCSharp.Shared;
using Melmevo.Utilities;

namespace CircuitToolsV3.Implementations.Classes;

public class BackgroundLibVLC
{
    private LibVLC _libVLC;
    private Exception _initializationException;
    private readonly Task _initializationTask;

    public BackgroundLibVLC()
    {
        _initializationTask = Task.Run(InitializeLibVLC);
    }

    private void InitializeLibVLC()
    {
        try
        {
            _libVLC = CreateLibVLC();
        }
        catch (Exception ex)
        {
            // Stored instead of rethrown, so the task itself always completes successfully and
            // failure is reported only through this field.
            _initializationException = ex;
            RLLogger.GetLogger().LogException(ex);
        }
    }

    public LibVLC Instance
    {
        get
        {
            if (_initializationException != null)
            {
                throw new InvalidOperationException("VLC initialization failed.", _initializationException);
            }

            if (!_initializationTask.IsCompleted)
            {
                throw new InvalidOperationException(
                    "VLC has not finished initializing. Await EnsureInitializedAsync() before accessing Instance.");
            }

            return _libVLC;
        }
    }

    public async Task EnsureInitializedAsync()
    {
        // The task never faults because InitializeLibVLC catches everything, so this await returns
        // normally and the check below is what surfaces a failure.
        await _initializationTask.ConfigureAwait(false);
        if (_initializationException != null)
        {
            throw new InvalidOperationException("VLC initialization failed.", _initializationException);
        }
    }

    public bool IsInitialized => _initializationTask.IsCompletedSuccessfully && _initializationException == null;

    public string Version => _initializationTask.IsCompletedSuccessfully && _libVLC != null ? _libVLC.Version : null;

    private static LibVLC CreateLibVLC()
    {
        Core.Initialize();
        string currentVersion = GetCurrentLibVLCVersion();
        string lastVersion = ReadLastLibVLCVersion();
        // Ordinal comparison of raw strings. On a first run there is no saved file, so the last
        // version is empty and any non-empty current version triggers a reset. If the DLL cannot
        // be found, both may be empty and no reset is requested.
        bool needsCacheReset = !string.Equals(currentVersion, lastVersion);

        var logger = RLLogger.GetLogger();
        logger.LogShortMessage($"VLC Last: {lastVersion}, Current: {currentVersion}, Cache: {(needsCacheReset ? "YES" : "no")}");

        var options = Enumerable.AsEnumerable(new[] { "--verbose=0", "--no-osd", "--no-lua" });

        if (needsCacheReset)
        {
            options = options.Append("--reset-plugins-cache");
        }

        // Saved before the LibVLC constructor runs, so the next run compares against this version
        // even if construction below throws.
        WriteVLCVersion(currentVersion);
        return new LibVLC(options.ToArray());
    }

    private static string GetCurrentLibVLCVersion()
    {
        var librariesDirectoryName = Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location);

        if (string.IsNullOrEmpty(librariesDirectoryName))
        {
            return string.Empty;
        }

        var libVLCPath = Path.Combine(librariesDirectoryName, "libvlc\\win-x64\\libvlc.dll");

        if (!File.Exists(libVLCPath))
        {
            return string.Empty;
        }

        var versionInfo = FileVersionInfo.GetVersionInfo(libVLCPath);
        return versionInfo?.FileVersion?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
    }

    private static string ReadLastLibVLCVersion()
    {
        string versionFilePath = AppPaths.VlcVersionPath;

        string directory = Path.GetDirectoryName(versionFilePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Read as-is without trimming, so it matches only text exactly as WriteVLCVersion wrote
        // it. Read errors propagate to the catch in InitializeLibVLC.
        return File.Exists(versionFilePath) ? File.ReadAllText(versionFilePath) : string.Empty;
    }

    private static void WriteVLCVersion(string version)
    {
        // Errors are ignored so that failing to save the version never stops startup; the next run
        // then sees the old or empty value and resets the cache again.
        try
        {
            string versionFilePath = AppPaths.VlcVersionPath;

            string directory = Path.GetDirectoryName(versionFilePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            File.WriteAllText(versionFilePath, version);
        }
        catch
        {
            
        }
    }
}
