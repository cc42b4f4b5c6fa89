/*
 * Builds a new DfuStatusReporter for each device from that device's data. Each reporter gets the
 * shared file system, used to reduce archive paths to file names, and a logger typed to the
 * reporter. Registered as a singleton.
 */
using LensControlService.AnalyticsTelemetry.Reporters;
using LensControlService.Interfaces;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;

namespace LensControlService.AnalyticsTelemetry.Reporters;

public sealed class AnalyticsReporterFactory : IAnalyticsReporterFactory
{
    private IFileSystem secureFileSystem;
    private ILoggerFactory loggerFactory;

    public AnalyticsReporterFactory(IFileSystem secureFileSystem, ILoggerFactory loggerFactory)
    {
        this.secureFileSystem = secureFileSystem;
        this.loggerFactory = loggerFactory;
    }

    public IDfuStatusReporter CreateDfuStatusReporter(DeviceData deviceData) =>
        new DfuStatusReporter(deviceData, secureFileSystem, loggerFactory.CreateLogger<DfuStatusReporter>());
}
