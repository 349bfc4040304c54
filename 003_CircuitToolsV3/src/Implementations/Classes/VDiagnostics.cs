/*
 * Queues formatted diagnostic lines from any thread and writes them to RLLogger from one
 * background task. The static constructor creates a bounded channel and starts the drain loop
 * before first use. Log formats a line and enqueues it without blocking, and the loop writes lines
 * in queue order. While Enabled is false, Log returns at once and nothing is queued.
 */
using System;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using Melmevo.Utilities;

namespace CircuitToolsV3.Implementations.Classes;

internal static class VDiagnostics
{
    private const int ChannelCapacity = 8192;
    public static readonly bool Enabled = false;

    public const bool HeartbeatEnabled = false;
    public const bool ResumeWakeEnabled = false;
    public const bool SurfaceTickleEnabled = true;
    private static readonly Channel<string> _channel;

    static VDiagnostics()
    {
        // With 8192 slots and DropOldest, a full queue discards its oldest line to make room, so
        // writers never wait.
        _channel = Channel.CreateBounded<string>(new BoundedChannelOptions(ChannelCapacity)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = false
        });

        Task.Run(DrainLogAsync);
    }

    public static void Log(string area, string key, string message)
    {
        if (!Enabled) return;
        try
        {
            var k = ShortenKey(key);
            var now = DateTime.Now;
            var tid = FormatThreadTag();
            // For example, area "Video" with key "C:\clips\lap.mp4|3" gives "[VFREEZE]
            // hh:mm:ss.fff | tid=1 UI | Video | lap.mp4|3 | message".
            var msg = $"[VFREEZE] {now:HH:mm:ss.fff} | {tid} | {area} | {k} | {message}";
            _channel.Writer.TryWrite(msg);
        }
        catch
        {
        }
    }

    private static string FormatThreadTag()
    {
        var tid = Environment.CurrentManagedThreadId;
        bool isUi = false;
        try
        {
            // The thread counts as UI only when it owns the application's dispatcher; with no
            // Application it is tagged TP.
            isUi = Application.Current?.Dispatcher?.CheckAccess() ?? false;
        }
        catch
        {
        }

        return isUi ? $"tid={tid} UI" : $"tid={tid} TP";
    }

    public static void Log(string area, string message)
    {
        Log(area, null, message);
    }

    private static async Task DrainLogAsync()
    {
        var reader = _channel.Reader;
        try
        {
            while (await reader.WaitToReadAsync().ConfigureAwait(false))
            {
                // Logger errors are swallowed per line so one failure cannot end the loop, which
                // stops only when the channel is completed, and nothing here completes it.
                while (reader.TryRead(out var msg))
                {
                    try
                    {
                        RLLogger.GetLogger().LogMessage(msg);
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch
        {
        }
    }

    public static string Key(string key)
    {
        return ShortenKey(key);
    }

    private static string ShortenKey(string key)
    {
        if (string.IsNullOrEmpty(key)) return "-";
        var parts = key.Split('|');
        if (parts.Length == 0) return key;
        var p = parts[0];
        int slash = Math.Max(p.LastIndexOf('\\'), p.LastIndexOf('/'));
        // A trailing slash leaves the segment unchanged; only the first "|" segment is shortened,
        // and the rest are kept.
        string basename = slash >= 0 && slash < p.Length - 1 ? p.Substring(slash + 1) : p;
        return parts.Length == 1 ? basename : basename + "|" + string.Join("|", parts, 1, parts.Length - 1);
    }
}
