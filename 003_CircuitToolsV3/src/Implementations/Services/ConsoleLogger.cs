// Written for this project: the trace helper that VideoService calls and no file of the first commit holds.
using System;
using System.Diagnostics;

namespace CircuitToolsV3.Implementations.Services
{
    /// <summary>
    /// Writes one timestamped trace line per call ("area [key] text") to the debug output and the
    /// console, so the video synch steps of a player can be followed while the program runs.
    /// </summary>
    internal static class ConsoleLogger
    {
        public static void Log(string area, string? key, string text)
        {
            string line = $"{DateTime.Now:HH:mm:ss.fff} {area} [{key ?? "-"}] {text}";
            Debug.WriteLine(line);
            Console.WriteLine(line);
        }

        /// <summary>
        /// A key without its folder: "C:\data\run1.vbo|Lap3" becomes "run1.vbo|Lap3".
        /// </summary>
        public static string ShortKey(string? key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return "-";
            }
            int separator = key.LastIndexOfAny(['\\', '/'], key.IndexOf('|') is var bar && bar >= 0 ? bar : key.Length - 1);
            return separator >= 0 ? key[(separator + 1)..] : key;
        }
    }
}
