/*
 * Logger provider for the server's log tab and log file. Every logger it creates passes
 * Information-level and higher entries to Add. Add formats each entry, keeps the latest 500 lines
 * in memory for the UI, raises LineAdded and appends the line to a text file that rotates past 2
 * MB.
 */
namespace Cablink.Server;

using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;

/// <summary>Journal du serveur : affiché en direct dans l'onglet « Journal » et gardé aussi dans
/// un fichier texte (server.log à côté des données).</summary>
public sealed class UiLogProvider : ILoggerProvider
{
    private const int MaxLines = 500;
    private const long MaxFileBytes = 2L * 1024 * 1024; // le fichier tourne à 2 Mo
    /// <summary>
    /// Concurrent queue, because services log from several threads at once.
    /// </summary>
    private readonly ConcurrentQueue<string> _lines = new();
    private readonly Lock _fileLock = new();
    private readonly string _logFile;

    public UiLogProvider(string logFile) => _logFile = logFile;

    public event Action<string>? LineAdded;
    /// <summary>
    /// Returns a copy taken at call time, so the caller can enumerate it while new lines arrive.
    /// </summary>
    public IReadOnlyCollection<string> Lines => _lines.ToArray();

    public ILogger CreateLogger(string categoryName) => new UiLogger(this);
    public void Dispose() { }

    private void Add(LogLevel level, string message)
    {
        // Error and Critical get the "ERREUR " prefix, and Warning gets "ATTENTION "; other levels
        // have none.
        string marker = level >= LogLevel.Error ? "ERREUR " : level == LogLevel.Warning ? "ATTENTION " : "";
        string line = $"{DateTime.Now:dd/MM HH:mm:ss}  {marker}{message}";
        _lines.Enqueue(line);
        while (_lines.Count > MaxLines) _lines.TryDequeue(out _);
        // Raised on the thread that logged, outside the file lock; subscribers that touch controls
        // must marshal to the UI thread.
        LineAdded?.Invoke(line);
        lock (_fileLock)
        {
            try
            {
                // Once the file exceeds 2 MB it is renamed to ".1", replacing any earlier copy, so
                // at most one old file is kept. Write errors are ignored so logging never throws.
                if (File.Exists(_logFile) && new FileInfo(_logFile).Length > MaxFileBytes)
                    File.Move(_logFile, _logFile + ".1", overwrite: true);
                File.AppendAllText(_logFile, line + Environment.NewLine);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    private sealed class UiLogger(UiLogProvider provider) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        /// <summary>
        /// Debug and Trace entries are dropped.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            string message = formatter(state, exception);
            // Appends only the exception's type name and message, not its stack trace.
            if (exception is not null) message += " — " + exception.GetType().Name + " : " + exception.Message;
            provider.Add(logLevel, message);
        }
    }
}
