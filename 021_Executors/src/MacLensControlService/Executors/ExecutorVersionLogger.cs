/*
 * Logs the version that each DFU executor reports when run with "--version", on a thread-pool task
 * so that the caller does not wait for it. The files are read one after another, and a failure on
 * one is logged before the loop moves on to the next.
 */
using LensControlService.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace LensControlService.Executors
{
    /// <inheritdoc/>
    public sealed class ExecutorVersionLogger(ILogger<ExecutorVersionLogger> logger, IServiceProvider serviceProvider) : IExecutorVersionLogger
    {
        public void LogVersionsInBackground(IReadOnlyList<string> executorFileNames, string executorDirectory, string serviceVersion) =>
            _ = Task.Run(() =>
            {
                foreach (string fileName in executorFileNames)
                {
                    try
                    {
                        // The executor path is the directory joined with the file name, and an
                        // IProcess is resolved from the service provider for each file.
                        string? version = DfuSupportedDevicesHelper.Run(serviceProvider.GetRequiredService<IProcess>(), Path.Combine(executorDirectory, fileName), "--version");
                        // A null result is logged as "unknown", and whitespace around the reported
                        // version is trimmed.
                        logger.LogInformation("Service {ServiceVersion}: DFU executor {FileName} version {Version}", serviceVersion, fileName, version?.Trim() ?? "unknown");
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, "Reading the version of DFU executor {FileName} failed", fileName);
                    }
                }
            });
    }
}
