/*
 * Watches docks through the event bus and polls their telemetry settings until the dock detaches
 * or the service stops. A DeviceAttached event stores the device's data. A later
 * DeviceSettingsMetadataRead event whose settings include either snapshot setting starts one
 * polling loop for that device, which is registered in monitors and handed to tasksTracker. Each
 * pass corrects the dock clock when Dock Time is listed, reads and logs the listed snapshot
 * settings, and then waits the polling interval. Metadata that arrives before the attach event
 * starts nothing.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using LensControlService.DeviceLibraries;
using LensControlService.Events;
using LensControlService.Interfaces.Settings;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.DeviceSettingsMonitor.DocksTelemetry;

/// <summary>
/// Polls the docks that report telemetry ("Get Snapshot Data", "Get PCM Snapshot Data") every
/// Lens:DocksTelemetrySettingsMonitor:PollingIntervalSeconds, logs what they report, and sets a dock's clock
/// ("Dock Time", seconds since the Unix epoch) when it drifts more than MaxAcceptableDockTimeDriftSeconds.
/// </summary>
public sealed class DocksTelemetrySettingsMonitorBackgroundService : EventHandlingBackgroundService
{
    private readonly IDeviceOperations deviceOperations;
    private readonly DocksTelemetrySettingsMonitorOptions options;
    /// <summary>
    /// Device data by device id, written on attach and removed on detach; only devices present here
    /// can get a monitor.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceData> attachedDevices = new();
    /// <summary>
    /// One token source per monitored dock; TryAdd keeps it to a single loop per device id, and
    /// whoever removes the entry cancels and disposes it.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> monitors = new();

    public DocksTelemetrySettingsMonitorBackgroundService(
        ILogger<DocksTelemetrySettingsMonitorBackgroundService> logger,
        IBus eventBus,
        IDeviceOperations deviceOperations,
        IOptions<LensOptions> lensOptions)
        : base(logger, nameof(DocksTelemetrySettingsMonitorBackgroundService), eventBus)
    {
        this.deviceOperations = deviceOperations;
        options = lensOptions.Value.DocksTelemetrySettingsMonitor;

        // When the monitor is disabled no handler is registered, so nothing is stored and no loop
        // ever starts.
        if (options.Enabled)
        {
            subscription
                .RegisterBlocking<DeviceAttached>(attached => attachedDevices[attached.Properties.DeviceId] = attached.Properties)
                .RegisterBlocking<DeviceDetached>(HandleDeviceDetached)
                .RegisterBlocking<DeviceSettingsMetadataRead>(HandleDeviceSettingsMetadataRead);
        }
    }

    protected override void Shutdown(CancellationToken ungracefulShutdownToken)
    {
        // Cancels and disposes every remaining source; the loops also see the graceful shutdown
        // token through their linked sources.
        foreach (string deviceId in monitors.Keys)
        {
            StopMonitor(deviceId);
        }
    }

    private void HandleDeviceDetached(DeviceDetached detached)
    {
        attachedDevices.TryRemove(detached.Properties.DeviceId, out _);
        StopMonitor(detached.Properties.DeviceId);
    }

    private void HandleDeviceSettingsMetadataRead(DeviceSettingsMetadataRead metadata)
    {
        // A device counts as a dock when its metadata lists either snapshot setting; Dock Time
        // alone does not start a monitor.
        bool isDock = metadata.SettingsMetadata.Any(s => s.Name is SettingsConstants.GetSnapshotDataSettingName or SettingsConstants.GetPcmSnapshotDataSettingName);
        if (!isDock || !attachedDevices.TryGetValue(metadata.DeviceId, out DeviceData? dock))
        {
            return;
        }

        var stop = CancellationTokenSource.CreateLinkedTokenSource(gracefulShutdownToken);
        // A second metadata read for a device that is already monitored disposes the new source
        // and keeps the running loop, so the setting list from the first read stays in use.
        if (!monitors.TryAdd(metadata.DeviceId, stop))
        {
            stop.Dispose();
            return;
        }

        var settingNames = metadata.SettingsMetadata.Select(s => s.Name).ToHashSet();
        logger.LogInformation("Monitoring the telemetry of dock {DeviceId}", dock.DeviceId);
        // The loop is not awaited, so the blocking handler returns at once.
        tasksTracker.Add(MonitorDockAsync(dock, settingNames, stop.Token));
    }

    private void StopMonitor(string deviceId)
    {
        if (monitors.TryRemove(deviceId, out CancellationTokenSource? stop))
        {
            stop.Cancel();
            stop.Dispose();
        }
    }

    private async Task MonitorDockAsync(DeviceData dock, IReadOnlySet<string> settingNames, CancellationToken cancellationToken)
    {
        // Any exception other than cancellation, InvalidOperationException or JsonException leaves
        // the loop and faults its task. A caught exception skips the rest of the pass, so a failed
        // snapshot read also skips the PCM read until the next pass.
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                if (settingNames.Contains(SettingsConstants.DockTimeSettingName))
                {
                    await SynchronizeDockTimeAsync(dock, cancellationToken);
                }

                if (settingNames.Contains(SettingsConstants.GetSnapshotDataSettingName))
                {
                    var snapshot = await ReadJsonAsync<GetSnapshotDataValue>(dock, SettingsConstants.GetSnapshotDataSettingName, cancellationToken);
                    foreach (GetSnapshotDataValueEventDataItem port in snapshot?.Payload.EventData ?? [])
                    {
                        logger.LogInformation("Dock {DeviceId} port {Port}: connected {Connected}, {Connects} connections, {Disconnects} disconnections, {SecondsConnected} s connected",
                            dock.DeviceId, port.Port, port.FinalConnectionState, port.NumberOfConnect, port.NumberOfDisconnect, port.TotalSecondsConnected);
                    }
                }

                if (settingNames.Contains(SettingsConstants.GetPcmSnapshotDataSettingName))
                {
                    var hours = await ReadJsonAsync<List<GetPcmSnapshotDataValueEventData>>(dock, SettingsConstants.GetPcmSnapshotDataSettingName, cancellationToken);
                    foreach (GetPcmSnapshotDataValueEventData hour in hours ?? [])
                    {
                        logger.LogInformation("Dock {DeviceId} power in hour {StartOfHourTime}: average {AvgDockPower} W, to host {AvgPowerToHost} W, maximum {MaxPowerConsumedByDock} W",
                            dock.DeviceId, hour.StartOfHourTime, hour.AvgDockPower, hour.AvgPowerToHost, hour.MaxPowerConsumedByDock);
                    }
                }

                await Task.Delay(TimeSpan.FromSeconds(options.PollingIntervalSeconds), cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex) when (ex is InvalidOperationException or JsonException)
            {
                logger.LogWarning(ex, "Could not read the telemetry of dock {DeviceId}", dock.DeviceId);
                // ContinueWith swallows the delay's cancellation so the catch block cannot throw;
                // the while check then ends the loop.
                await Task.Delay(TimeSpan.FromSeconds(options.PollingIntervalSeconds), cancellationToken).ContinueWith(_ => { });
            }
        }
    }

    private async Task<T?> ReadJsonAsync<T>(DeviceData dock, string settingName, CancellationToken cancellationToken)
    {
        var setting = await deviceOperations.GetSettingAsync(dock.PrimaryConnectionBusDeviceId, settingName, cancellationToken);
        // Empty or whitespace text yields default, which the loop reads as no entries; malformed
        // text throws JsonException.
        return string.IsNullOrWhiteSpace(setting.ValueString) ? default : JsonSerializer.Deserialize<T>(setting.ValueString);
    }

    private async Task SynchronizeDockTimeAsync(DeviceData dock, CancellationToken cancellationToken)
    {
        // Makes at most MaxDockTimeSynchronizationAttempts read-and-set rounds, and none when that
        // value is zero or less; after the last set the method waits and returns without reading
        // the clock again.
        for (int attempt = 1; attempt <= options.MaxDockTimeSynchronizationAttempts; attempt++)
        {
            var dockTime = await deviceOperations.GetSettingAsync(dock.PrimaryConnectionBusDeviceId, SettingsConstants.DockTimeSettingName, cancellationToken);
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // A dock with neither a long nor an int value counts as time 0, so its drift is the
            // whole current time. Example: now 1000 and dock 990 give a drift of 10, which is set
            // when the limit is 5 and accepted when the limit is 10.
            long drift = Math.Abs(now - (dockTime.ValueLong ?? dockTime.ValueInt ?? 0));
            if (drift <= options.MaxAcceptableDockTimeDriftSeconds)
            {
                return;
            }

            logger.LogInformation("Dock {DeviceId} clock is {Drift} s off; setting it (attempt {Attempt})", dock.DeviceId, drift, attempt);
            await deviceOperations.SetSettingAsync(new DeviceSettingRequestData
            {
                Path = dock.PrimaryConnectionBusDeviceId,
                DeviceType = dock.DeviceType,
                SettingName = SettingsConstants.DockTimeSettingName,
                SettingValue = now,
            }, cancellationToken);
            await Task.Delay(TimeSpan.FromSeconds(options.DockTimeSynchronizationRetryIntervalSeconds), cancellationToken);
        }
    }
}
