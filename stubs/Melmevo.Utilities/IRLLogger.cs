// A replacement written for this project: the outside logging library cannot be had.
namespace Melmevo.Utilities
{
    using System;

    /// <summary>
    /// The application log: short lines, longer messages and exceptions written to one text file.
    /// </summary>
    public interface IRLLogger
    {
        /// <summary>Opens (or creates) the log file; a file over the size cap is started again.</summary>
        void Initialize(string logFilePath, bool clearLogFileOnInitialization = false, int maxLogFileSizeMB = 10);

        /// <summary>Adds a provider that turns an exception into the text that is logged.</summary>
        void AddProvider(ExceptionSerialization provider);

        /// <summary>Messages that contain any of these texts are not written.</summary>
        void AddSimpleFilters(params string[] filters);

        /// <summary>Logs every exception that no one else handles (app domain and unobserved tasks).</summary>
        void LogUnhandledExceptions();

        /// <summary>Writes one timestamped line.</summary>
        void LogShortMessage(string message);

        /// <summary>Writes a message that may span several lines.</summary>
        void LogMessage(string message);

        /// <summary>Writes an exception with its inner exceptions and stack traces, and returns it (for a caller that rethrows it).</summary>
        Exception LogException(Exception exception, bool showMessageBox = false, bool isFatal = false, bool forRethrow = false);
    }
}
