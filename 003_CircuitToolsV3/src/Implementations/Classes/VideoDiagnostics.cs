/*
 * Written for this project: the trace of the video players (commands, seeks, media changes, stall
 * checks). Lines go to the program's log file through RLLogger, only while Enabled.
 */
using System.Diagnostics;
using Melmevo.Utilities;

namespace CircuitToolsV3.Implementations.Classes
{
    public static class VideoDiagnostics
    {
        /// <summary>
        /// Whether the video trace is written; on while a debugger is attached at start, and the
        /// players skip their heartbeat and time-change lines while it is off.
        /// </summary>
        public static bool Enabled { get; set; } = Debugger.IsAttached;

        /// <summary>
        /// Writes "[area] player: message", the player being the file and lap part of its key.
        /// </summary>
        public static void Log(string area, string? key, string message)
        {
            if (!Enabled)
            {
                return;
            }

            RLLogger.GetLogger().LogShortMessage($"[{area}] {DebugLogger.PlayerId(key)}: {message}");
        }
    }
}
