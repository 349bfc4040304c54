/*
 * Creates a single LibVLC on the first read of Instance and gives the same object to every later
 * caller. It checks once outside and once inside a lock, so only one thread builds it. A failed
 * creation is remembered: every later read throws an InvalidOperationException wrapping the first
 * error, with no retry. CreateLibVLC compares the bundled libvlc.dll file version with the one
 * saved last time and adds a plugin-cache reset when they differ. IsInitialized and Version only
 * report state and never trigger creation.
 */
using LibVLCSharp.Shared;
using Melmevo.Utilities;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace CircuitToolsV3.Implementations.Classes;

/// <summary>
/// Lazy-initializes VLC on first access to avoid its startup cost on page load.
/// All usages of VLC should go through this class's Instance property.
/// </summary>
public class LazyLibVLC
{
    private readonly object _lock = new();
    private LibVLC? _libVLC;
    /// <summary>
    /// True after the first attempt, whether it succeeded or failed; _initializationException tells
    /// the two apart.
    /// </summary>
    private bool _initialized;
    private Exception? _initializationException;

    public LibVLC Instance
    {
        get
        {
            // Lock-free path once an attempt has finished.
            if (_initialized)
            {
                if (_initializationException != null)
                    throw new InvalidOperationException("VLC initialization previously failed.", _initializationException);
                return _libVLC!;
            }

            lock (_lock)
            {
                // Another thread may have finished creation while this one waited for the lock.
                if (_initialized)
                {
                    if (_initializationException != null)
                        throw new InvalidOperationException("VLC initialization previously failed.", _initializationException);
                    return _libVLC!;
                }

                try
                {
                    var sw = Stopwatch.StartNew();
                    _libVLC = CreateLibVLC();
                    // The instance is assigned before the flag is raised.
                    _initialized = true;
                    sw.Stop();
                    RLLogger.GetLogger().LogShortMessage($"VLC initialized in {sw.ElapsedMilliseconds}ms");
                    return _libVLC;
                }
                catch (Exception ex)
                {
                    _initializationException = ex;
                    // Marked done so later reads rethrow instead of retrying.
                    _initialized = true;
                    RLLogger.GetLogger().LogException(ex);
                    throw new InvalidOperationException("Failed to initialize VLC.", ex);
                }
            }
        }
    }

    public bool IsInitialized => _initialized && _initializationException == null;

    public string? Version
    {
        get
        {
            if (!_initialized || _libVLC == null)
                return null;
            return _libVLC.Version;
        }
    }

    private static LibVLC CreateLibVLC()
    {
        // Initialize VLC core
        var sw = Stopwatch.StartNew();
        Core.Initialize();
        sw.Stop();
        var logger = RLLogger.GetLogger();
        logger.LogShortMessage($"[LazyLibVLC] Core.Initialize: {sw.ElapsedMilliseconds}ms");

        var currentVersion = GetCurrentVlcVersion();
        var lastVersion = GetLastVlcVersion();
        // Ordinal comparison. With no saved file the last version is empty, so any readable
        // current version requests a cache reset.
        var needsCacheClear = !string.Equals(currentVersion, lastVersion);

        logger.LogShortMessage($"VLC Last: {lastVersion}, Current: {currentVersion}, Cache: {(needsCacheClear ? "YES" : "no")}");

        var options = new[] { "--verbose=0", "--no-osd", "--no-lua" }.AsEnumerable();
        if (needsCacheClear)
        {
            // Reset cache options after a new version of VLC is detected.
            options = options.Append("--reset-plugins-cache");
        }
        // Saved on every start, before the LibVLC constructor runs.
        SaveCurrentVlcVersion(currentVersion);

        sw = Stopwatch.StartNew();
        var libVLC = new LibVLC(options.ToArray());
        sw.Stop();
        logger = RLLogger.GetLogger();
        logger.LogShortMessage($"[LazyLibVLC] new LibVLC: {sw.ElapsedMilliseconds}ms");

        return libVLC;
    }

    private static string GetCurrentVlcVersion()
    {
        var basePath = Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location);
        if (string.IsNullOrEmpty(basePath))
            return string.Empty;

        // Only the win-x64 folder is checked; a missing file yields an empty version.
        var arch = "win-x64";
        var libVlcPath = Path.Combine(basePath, "libvlc", arch, "libvlc.dll");
        if (!File.Exists(libVlcPath))
            return string.Empty;

        var fileVersionInfo = FileVersionInfo.GetVersionInfo(libVlcPath);
        return fileVersionInfo?.FileVersion?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
    }

    private static string GetLastVlcVersion()
    {
        var path = AppPaths.VlcVersionPath;
        var directory = Path.GetDirectoryName(path);
        // Unlike saving, IO errors here are not caught, so they fail initialization and are
        // cached.
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        if (File.Exists(path))
            return File.ReadAllText(path);

        return string.Empty;
    }

    private static void SaveCurrentVlcVersion(string version)
    {
        try
        {
            var path = AppPaths.VlcVersionPath;
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            // A failure to persist the version is swallowed so VLC still starts.
            File.WriteAllText(path, version);
        }
        catch
        {
            // Ignore errors when saving version
        }
    }
}
