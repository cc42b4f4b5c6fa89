using Microsoft.Extensions.Logging;

namespace LensControlService.Utilities.Logging;

/// <summary>
/// A utility class that logs the performance of a specific operation by measuring the time it takes to execute.
/// It uses the <see cref="ILogger"/> to log the performance metrics at a specified log level.
/// </summary>
public sealed class PerformanceLogger : IDisposable
{
    private readonly ILogger logger;
    private readonly string operationName;
    private readonly LogLevel logLevel;
    private readonly object[] args;
    private readonly TimeProvider timeProvider;
    private readonly long startTimestamp;
    private bool disposed; // To detect redundant calls

    /// <summary>
    /// Times the span from construction to Dispose and is meant for a using block. It logs only
    /// when at least 50 ms have passed and the level is enabled.
    /// </summary>
    public PerformanceLogger(ILogger logger, string operationName, LogLevel logLevel, params object[] args)
        : this(logger, operationName, logLevel, TimeProvider.System, args)
    {
    }

    internal PerformanceLogger(ILogger logger, string operationName, LogLevel logLevel, TimeProvider timeProvider, object[] args)
    {
        this.logger = logger;
        this.operationName = operationName;
        this.logLevel = logLevel;
        this.timeProvider = timeProvider;
        this.args = args;
        startTimestamp = timeProvider.GetTimestamp();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing)
    {
        // Repeated Dispose calls return here, so the timing is logged at most once.
        if (disposed)
        {
            return;
        }

        if (disposing)
        {
            var elapsedTime = timeProvider.GetElapsedTime(startTimestamp);
            if (logger.IsEnabled(logLevel) && elapsedTime.TotalMilliseconds >= 50)
            {
                // operationName becomes part of the template, so any placeholders in it take
                // values from args in order, with the elapsed time appended last. For example,
                // "Load {Id}" with args [42] after 73.9 ms logs "[Performance] Load 42 executed in
                // 73 ms", because the cast truncates.
                var message = $"[Performance] {operationName} executed in {{ElapsedMilliseconds}} ms";
                var arguments = args.Concat([(long)elapsedTime.TotalMilliseconds]).ToArray();
                logger.Log(logLevel, message, arguments);
            }
        }

        disposed = true;
    }
}
