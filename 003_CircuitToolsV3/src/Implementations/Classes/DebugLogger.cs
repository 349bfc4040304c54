/*
 * Written for this project: debug lines of the video view model, written to the program's log file
 * through RLLogger in debug builds.
 */
using System.IO;
using Melmevo.Utilities;

namespace CircuitToolsV3.Implementations.Classes
{
    public static class DebugLogger
    {
        /// <summary>
        /// Writes "[tag] message" to the log; in debug builds only (release builds drop the call
        /// and do not build its message).
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        public static void Debug(string tag, string message)
        {
            RLLogger.GetLogger().LogShortMessage($"[{tag}] {message}");
        }

        /// <summary>
        /// A short name for a player from its key (the data file path, then "|" and the lap): the
        /// file name and lap, e.g. "C:\data\run1.vbo|Lap3" gives "run1.vbo|Lap3"; no key gives "-".
        /// </summary>
        public static string PlayerId(string? key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return "-";
            }

            var bar = key.IndexOf('|');
            return bar < 0 ? Path.GetFileName(key) : Path.GetFileName(key[..bar]) + key[bar..];
        }
    }
}
