/*
 * Sets up the process-wide Serilog logger once. It creates a per-component logs folder, adds a
 * daily rolling file sink, an optional console sink and any caller additions, and then assigns
 * Log.Logger. It returns an IDisposable that flushes and closes that global logger, so the host
 * keeps it until shutdown.
 */
using Serilog;
using Serilog.Events;

namespace ScreenViewer.Shared.Logging;

/// <summary>
/// Configures Serilog with a rolling file sink under
/// %ProgramData%\ScreenViewer\{componentName}\logs\{componentName}-YYYYMMDD.log.
/// </summary>
public static class LoggingBootstrap
{
    /// <summary>
    /// True only after a call has finished setting up the logger.
    /// </summary>
    private static bool _initialized;
    private static IDisposable? _disposable;

    public static IDisposable Initialize(
        string componentName,
        LogEventLevel minimumLevel = LogEventLevel.Information,
        bool enableConsole = true,
        int retainedFiles = 10,
        long fileSizeLimitBytes = 10 * 1024 * 1024,
        Action<LoggerConfiguration>? configure = null)
    {
        // Later calls get back the first call's disposable, and their arguments are ignored.
        if (_initialized) return _disposable ?? new DummyDisposable();

        var baseDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "ScreenViewer",
            componentName);
        var logsDir = Path.Combine(baseDir, "logs");
        // CreateDirectory does nothing if the folder already exists, so restarts are harmless.
        Directory.CreateDirectory(logsDir);

        // The "-.log" name lets Serilog put the date between the dash and the extension. The
        // shared flag lets several processes write to the same file.
        var loggerConfig = new LoggerConfiguration()
            .MinimumLevel.Is(minimumLevel)
            .Enrich.FromLogContext()
            .Enrich.WithProperty("Component", componentName)
            .WriteTo.File(
                path: Path.Combine(logsDir, componentName + "-.log"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: retainedFiles,
                fileSizeLimitBytes: fileSizeLimitBytes,
                rollOnFileSizeLimit: true,
                shared: true,
                flushToDiskInterval: TimeSpan.FromSeconds(2),
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}");

        if (enableConsole)
        {
            loggerConfig.WriteTo.Console(outputTemplate: "{Timestamp:HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}");
        }

        // Runs after the built-in sinks are added and before CreateLogger, so the caller can add
        // sinks or enrichers.
        configure?.Invoke(loggerConfig);

        Log.Logger = loggerConfig.CreateLogger();
        Log.Information("{Component} logging initialized at {Dir}", componentName, logsDir);

        // Disposing this calls Log.CloseAndFlush on whatever logger is global at that time.
        _disposable = new FlushOnDispose();
        // Set only once logging is configured, so a first call that threw leaves the next one to
        // try again.
        _initialized = true;
        return _disposable;
    }

    private sealed class DummyDisposable : IDisposable
    {
        public void Dispose() { }
    }

    private sealed class FlushOnDispose : IDisposable
    {
        public void Dispose() => Log.CloseAndFlush();
    }
}
