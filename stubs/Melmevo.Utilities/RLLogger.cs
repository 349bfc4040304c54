// A replacement written for this project: the outside logging library cannot be had.
namespace Melmevo.Utilities
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;

    /// <summary>
    /// The one application logger (<see cref="GetLogger"/>), writing to a text file. Until
    /// <see cref="Initialize"/> names a file, it writes to "application.log" in the temporary folder.
    /// Each entry starts with its UTC time; exceptions are written through the added
    /// <see cref="ExceptionSerialization"/> provider (or a plain one). No message box is shown: this
    /// library has no user interface, so a request for one is only noted in the log.
    /// </summary>
    public sealed class RLLogger : IRLLogger
    {
        private static readonly RLLogger Instance = new RLLogger();

        private readonly object sync = new object();
        private readonly List<string> filters = new List<string>();
        private ExceptionSerialization provider = new ExceptionSerialization();
        private string logFilePath = Path.Combine(Path.GetTempPath(), "application.log");
        private long maxLogFileBytes = 10L * 1024 * 1024;
        private bool unhandledHooked;

        private RLLogger()
        {
        }

        public static RLLogger GetLogger() => Instance;

        public void Initialize(string logFilePath, bool clearLogFileOnInitialization = false, int maxLogFileSizeMB = 10)
        {
            if (string.IsNullOrWhiteSpace(logFilePath))
            {
                throw new ArgumentException("A log file path is needed.", nameof(logFilePath));
            }

            lock (this.sync)
            {
                this.logFilePath = logFilePath;
                this.maxLogFileBytes = Math.Max(1, maxLogFileSizeMB) * 1024L * 1024L;
                var folder = Path.GetDirectoryName(Path.GetFullPath(logFilePath));
                if (!string.IsNullOrEmpty(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                if (clearLogFileOnInitialization || (File.Exists(logFilePath) && new FileInfo(logFilePath).Length > this.maxLogFileBytes))
                {
                    File.WriteAllText(logFilePath, string.Empty);
                }
            }
        }

        public void AddProvider(ExceptionSerialization provider)
        {
            this.provider = provider ?? throw new ArgumentNullException(nameof(provider));
        }

        public void AddSimpleFilters(params string[] filters)
        {
            lock (this.sync)
            {
                this.filters.AddRange(filters.Where(f => !string.IsNullOrEmpty(f)));
            }
        }

        public void LogUnhandledExceptions()
        {
            lock (this.sync)
            {
                if (this.unhandledHooked)
                {
                    return;
                }

                this.unhandledHooked = true;
            }

            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
            {
                if (e.ExceptionObject is Exception ex)
                {
                    this.LogException(ex, isFatal: e.IsTerminating);
                }
            };
            TaskScheduler.UnobservedTaskException += (sender, e) => this.LogException(e.Exception);
        }

        public void LogShortMessage(string message) => this.Write(message ?? string.Empty);

        public void LogMessage(string message) => this.Write(message ?? string.Empty);

        public Exception LogException(Exception exception, bool showMessageBox = false, bool isFatal = false, bool forRethrow = false)
        {
            if (exception == null)
            {
                return null;
            }

            var heading = isFatal ? "Fatal exception" : forRethrow ? "Exception (rethrown)" : "Exception";
            if (showMessageBox)
            {
                heading += " (message box requested)";
            }

            this.Write(heading + Environment.NewLine + this.provider.Serialize(exception).TrimEnd());
            return exception;
        }

        private void Write(string message)
        {
            lock (this.sync)
            {
                if (this.filters.Any(f => message.Contains(f, StringComparison.Ordinal)))
                {
                    return;
                }

                try
                {
                    if (File.Exists(this.logFilePath) && new FileInfo(this.logFilePath).Length > this.maxLogFileBytes)
                    {
                        File.WriteAllText(this.logFilePath, string.Empty);
                    }

                    var stamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                    File.AppendAllText(this.logFilePath, stamp + " " + message + Environment.NewLine);
                }
                catch (IOException)
                {
                    // The log must never stop the program: a line that cannot be written is lost.
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }
}
