/*
 * Keeps one DFU status reporter per lens device id and turns DFU status events into published
 * analytics reports. Attach and update events create or refresh the device's reporter, and a
 * detach outside DFU mode drops it. Each DFU status change goes to the matching reporter, and any
 * report it returns is published on the same subscription. The concurrent map, keyed by
 * LensDeviceId, is the only state shared between the handlers.
 */
using System.Collections.Concurrent;
using LensControlService.AnalyticsTelemetry.Reporters;
using LensControlService.Events;
using Microsoft.Extensions.Logging;

namespace LensControlService.AnalyticsTelemetry;

public sealed class AnalyticsTelemetryService : EventHandlingBackgroundService
{
    private readonly IAnalyticsReporterFactory reporterFactory;
    private readonly ConcurrentDictionary<string, IDfuStatusReporter> dfuReportersMap = new();

    public AnalyticsTelemetryService(
        ILogger<AnalyticsTelemetryService> logger,
        IBus eventBus,
        IAnalyticsReporterFactory reporterFactory
        ) : base(logger, nameof(AnalyticsTelemetryService), eventBus)
    {
        this.logger = logger;
        this.reporterFactory = reporterFactory;
        subscription
            .RegisterBlocking<DeviceAttached>(HandleDeviceAttached)
            .RegisterBlocking<DeviceUpdated>(HandleDeviceUpdated)
            .RegisterBlocking<DeviceDetached>(HandleDeviceDetached)
            .RegisterBlocking<DfuStatusChanged>(HandleDfuStatusChanged);
    }

    private void HandleDeviceAttached(DeviceAttached deviceAttached)
    {
        OnDeviceAttachOrUpdate(deviceAttached.Properties);
    }

    private void HandleDeviceUpdated(DeviceUpdated deviceUpdated)
    {
        OnDeviceAttachOrUpdate(deviceUpdated.Properties);
    }

    private void HandleDeviceDetached(DeviceDetached deviceDetached)
    {
        // Only a detach where DfuMode is false removes the reporter, so a detach during DFU mode
        // keeps the timing and progress state for when the device comes back.
        if (deviceDetached.Properties.DfuMode == false
            && !string.IsNullOrWhiteSpace(deviceDetached.Properties.LensDeviceId))
        {
            dfuReportersMap.TryRemove(deviceDetached.Properties.LensDeviceId, out _);
        }
    }

    private void OnDeviceAttachOrUpdate(Utilities.DeviceData deviceData)
    {
        if (!string.IsNullOrWhiteSpace(deviceData.LensDeviceId))
        {
            // A new id stores a new reporter. A known id keeps its existing reporter, which
            // OnDeviceUpdate refreshes and returns, so an update never resets an ongoing DFU run.
            var dfuReporter = dfuReportersMap.AddOrUpdate(
                deviceData.LensDeviceId,
                reporterFactory.CreateDfuStatusReporter(deviceData),
                (oldKey, oldVal) => oldVal.OnDeviceUpdate(deviceData));
        }
    }

    private void HandleDfuStatusChanged(DfuStatusChanged dfuStatusChanged)
    {
        var deviceId = dfuStatusChanged.LensDeviceId;
        // Events with a blank id, or for a device that has no reporter, are dropped without
        // logging.
        if (string.IsNullOrWhiteSpace(deviceId) ||
            !dfuReportersMap.TryGetValue(deviceId, out var dfuReporter))
        {
            return;
        }

        // Publishes only when the reporter asks to and has supplied a non-null report.
        if (dfuReporter.CanReportOnEvent(dfuStatusChanged, out var analyticsReport) && analyticsReport != null)
        {
            subscription.Publish(analyticsReport);
        }
    }
}
