/*
 * Publishes an InCallUpdated event when the device blocking state reports that the in-call status
 * has changed, and drops reports that repeat the last published value. While at least one device's
 * settings metadata lists a call-status setting, it also polls RefreshCallState on a timer. The
 * poll period depends on battery state and defaults to 300000 ms on battery and 60000 ms on AC. A
 * battery change, or a change in overall support, cancels the current poll loop and starts a new
 * one if polling is still needed.
 */
using System.Collections.Concurrent;
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.ValnenexDeviceApi;
using Microsoft.Extensions.Logging;

namespace LensControlService.CallControl.InCallStateHandling;

public sealed class InCallStateBackgroundService : EventHandlingBackgroundService
{
    private bool isDisposed;

    /// <summary>
    /// A report equal to this initial IsInCall value publishes nothing until the status has first
    /// moved away from it.
    /// </summary>
    private InCallUpdated lastEventPublished = new();

    /// <summary>
    /// Keyed by DeviceId. A device stays in the map once it has been seen, even after it is marked
    /// unsupported.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> devicesCallStatusSupport = new();

    private CancellationTokenSource? cancelPollingTask;
    /// <summary>
    /// Starts false, so polling initially uses the AC period.
    /// </summary>
    private bool onBattery;

    public int OnBatteryCallMonitorFrequencyMilliseconds { get; init; } = 300000;
    public int OnAcPowerCallMonitorFrequencyMilliseconds { get; init; } = 60000;

    public InCallStateBackgroundService(ILogger<InCallStateBackgroundService> logger, IBus eventBus,
        IDeviceBlockingState deviceBlockingState)
        : base(logger, nameof(InCallStateBackgroundService), eventBus)
    {
        this.deviceBlockingState = deviceBlockingState;
        subscription.RegisterBlocking<SystemBatteryStateChanged>(HandleSystemBatteryStateChanged)
            .RegisterBlocking<DeviceSettingsMetadataRead>(HandleDeviceSettingsMetadataRead);
    }

    protected override void Dispose(bool disposing)
    {
        if (!isDisposed)
        {
            if (disposing)
            {
                cancelPollingTask?.Dispose();
            }

            isDisposed = true;
        }
    }

    /// <summary>
    /// True if any one device supports call status. An empty map gives false.
    /// </summary>
    private bool AnyStatusSupported()
    {
        return devicesCallStatusSupport.Values.Any(supported => supported);
    }

    private readonly IDeviceBlockingState deviceBlockingState;

    protected override async Task InitializeAsync(CancellationToken gracefulShutdownToken)
    {
        deviceBlockingState.OnInCallStateChanged += OnInCallStateChanged;
    }

    protected override void Shutdown(CancellationToken ungracefulShutdownToken)
    {
        deviceBlockingState.OnInCallStateChanged -= OnInCallStateChanged;
    }

    private void OnInCallStateChanged(bool inCall)
    {
        tasksTracker.Run(() =>
        {
            UpdateInCallStatus(inCall);
        });
    }

    /// <summary>
    /// Stops the previous loop before deciding whether a new one is needed, so a new period takes
    /// effect right away. For example, moving onto battery restarts the loop with a 300000 ms
    /// delay.
    /// </summary>
    private void CheckPollingTaskNeeded()
    {
        cancelPollingTask?.Cancel();
        cancelPollingTask?.Dispose();

        if (AnyStatusSupported())
        {
            cancelPollingTask = CancellationTokenSource.CreateLinkedTokenSource(gracefulShutdownToken);
            CancellationToken pollingToken = cancelPollingTask.Token;

            int frequencyMilliseconds = onBattery
                ? OnBatteryCallMonitorFrequencyMilliseconds
                : OnAcPowerCallMonitorFrequencyMilliseconds;

            // The loop waits before it refreshes, so the first RefreshCallState call comes one
            // full period after the loop starts.
            tasksTracker.Add(Task.Run(async () =>
                {
                    do
                    {
                        try
                        {
                            logger.LogDebug("Scheduled next call-state polling delay for {FrequencyMilliseconds} ms",
                                frequencyMilliseconds);

                            await Task.Delay(TimeSpan.FromMilliseconds(frequencyMilliseconds),
                                pollingToken);
                        }
                        catch (TaskCanceledException)
                        {
                            // A cancellation during the delay ends the loop without a final
                            // refresh.
                            logger.LogDebug("Cancelled call-state polling delay for {FrequencyMilliseconds} ms",
                                frequencyMilliseconds);

                            break;
                        }

                        // If the loop is cancelled while this refresh runs, the while condition
                        // ends it after the refresh finishes.
                        await deviceBlockingState.RefreshCallState(false);
                    } while (!pollingToken.IsCancellationRequested);
                },
                pollingToken));
        }
        else
        {
            cancelPollingTask = null;

            logger.LogTrace("Polling not started: no devices support call status");
        }
    }

    private void HandleSystemBatteryStateChanged(SystemBatteryStateChanged batteryState)
    {
        // Only a real change restarts polling. A first event with OnBattery false does nothing
        // because the field already starts false.
        if (batteryState.OnBattery != onBattery)
        {
            onBattery = batteryState.OnBattery;

            CheckPollingTaskNeeded();
        }
    }

    private void HandleDeviceSettingsMetadataRead(DeviceSettingsMetadataRead metadata)
    {
        Setting? callStateSettings = metadata.SettingsMetadata.FirstOrDefault(setting =>
            setting.Name == "Call Status Check InCall" ||
            setting.Name == "Headset Call Status");

        // Support means a setting with either of the two names was found.
        bool statusSupported = !string.IsNullOrWhiteSpace(callStateSettings?.Name);

        // Records whether any device supported call status before this device's entry is updated.
        bool statusSupportedChanged = AnyStatusSupported();

        devicesCallStatusSupport.AddOrUpdate(metadata.DeviceId, statusSupported,
            (key, oldValue) => statusSupported);

        // Polling restarts only when overall support flips, so adding a second supporting device
        // leaves the running loop alone.
        if (AnyStatusSupported() != statusSupportedChanged)
        {
            CheckPollingTaskNeeded();
        }
    }

    private void UpdateInCallStatus(bool isInCall)
    {
        // Subscribers see only transitions, never repeated values.
        if (lastEventPublished.IsInCall == isInCall)
        {
            return;
        }

        lastEventPublished = new InCallUpdated { IsInCall = isInCall };

        logger.LogInformation("System call status changed to {Status}", isInCall ? "in call" : "not in call");
        subscription.Publish(lastEventPublished);
    }
}

public enum InCallStatusSource
{
    Bluetooth,
    CallControl,
    RestOverHID
}
