/*
 * DFU status reporter that also takes device updates and returns the reporter callers should keep.
 */
using LensControlService.Events;
using LensControlService.Utilities;

namespace LensControlService.AnalyticsTelemetry.Reporters;

public interface IDfuStatusReporter 
    : IAnalyticsEventReporter<DfuStatusChanged>
{
    IDfuStatusReporter OnDeviceUpdate(DeviceData deviceData);
}
