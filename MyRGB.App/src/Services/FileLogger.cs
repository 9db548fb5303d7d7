using Microsoft.Extensions.Logging;

namespace MyRGB.App.Services;

/// <summary>Appends every log line to one file, which Settings shows the path of.</summary>
public sealed class FileLoggerProvider : ILoggerProvider
{
    private readonly object _gate = new();

    public FileLoggerProvider(string filePath)
    {
        FilePath = filePath;
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
    }

    public string FilePath { get; }

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    private void Write(string line)
    {
        // Loggers of every category share this provider, so the lock keeps lines from different
        // threads from interleaving.
        lock (_gate)
        {
            // A failed write drops the line instead of throwing into the code that logged.
            try { File.AppendAllText(FilePath, line + Environment.NewLine); }
            catch (IOException) { }
        }
    }

    public void Dispose() { }

    private sealed class FileLogger(FileLoggerProvider owner, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        /// <summary>
        /// Trace and Debug are never written.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            // Keeps the last segment of the category: "A.B.SettingsStore" becomes "SettingsStore";
            // a name without a dot stays whole.
            var name = category[(category.LastIndexOf('.') + 1)..];
            // Padding to 11 fits "Information", the longest level name, so messages line up.
            owner.Write($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {logLevel,-11} {name}: {formatter(state, exception)}" +
                (exception is null ? "" : Environment.NewLine + exception));
        }
    }
}
