/*
 * Creates a DFU status reporter from one device's data.
 */
using LensControlService.Utilities;

namespace LensControlService.AnalyticsTelemetry.Reporters;

public interface IAnalyticsReporterFactory
{
    public IDfuStatusReporter CreateDfuStatusReporter(DeviceData deviceData);
}
