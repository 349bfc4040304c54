/*
 * Lets Microsoft.Extensions.Logging callers write into the application's existing RLLogger. Each
 * logger the provider creates is an adapter that formats each entry and forwards it as a short
 * message tagged with its category and level. An attached exception is written as a separate
 * entry. Scopes are accepted but ignored, and the provider holds nothing to dispose.
 */
using Microsoft.Extensions.Logging;
using Melmevo.Utilities;

namespace CircuitToolsV3.Implementations.Classes.AutoUpdate;

internal sealed class RLLoggerProvider : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName) => new RLLoggerAdapter(categoryName);

    public void Dispose()
    {
    }

    private sealed class RLLoggerAdapter : ILogger
    {
        private readonly string _categoryName;

        public RLLoggerAdapter(string categoryName)
        {
            _categoryName = categoryName;
        }

        public IDisposable BeginScope<TState>(TState state)
            where TState : notnull
        {
            return NullScope.Instance;
        }

        /// <summary>
        /// Trace falls below Debug and is dropped; Debug and every higher level pass.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Debug;

        public void Log<TState>(
            LogLevel logLevel,
            EventId eventId,
            TState state,
            Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }

            string message = formatter(state, exception);
            // For example, category Updater at Information gives the prefix "[Updater Information]
            // ".
            string prefixedMessage = $"[{_categoryName} {logLevel}] ";
            // When the formatted message is empty, only the exception, if any, is written, so a
            // bare prefix never appears in the log.
            if (string.IsNullOrEmpty(message))
            {
                if (exception is not null)
                {
                    RLLogger.GetLogger().LogException(exception);
                }

                return;
            }

            RLLogger.GetLogger().LogShortMessage(prefixedMessage + message);

            if (exception is not null)
            {
                RLLogger.GetLogger().LogException(exception);
            }
        }

        private sealed class NullScope : IDisposable
        {
            public static readonly NullScope Instance = new();

            public void Dispose()
            {
            }
        }
    }
}
