/*
 * Recovers devices stuck in DFU. On attach and update events it watches each device's state, and
 * when a device newly enters StuckDfuMode it publishes an automatic, silent DFU request that runs
 * immediately. The number of tries per device is capped by a configured limit. A report of normal
 * DfuMode resets that device's counter. Both handlers feed one routine, which decides whether to
 * recover before the device's last known state is stored.
 */
using LensControlService.Events;
using LensControlService.Interfaces.ClientContext;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using DeviceAttached = LensControlService.Events.DeviceAttached;
using DeviceUpdated = LensControlService.Events.DeviceUpdated;

namespace LensControlService.DfuExecution;

public sealed class StuckDfuRecoveryBackgroundService : EventHandlingBackgroundService
{
    public StuckDfuRecoveryBackgroundService(ILogger<StuckDfuRecoveryBackgroundService> logger, IOptions<DfuOptions> dfuOptions, IClientContextProvider clientContextProvider, IBus eventBus) : base(logger, nameof(StuckDfuRecoveryBackgroundService), eventBus)
    {
        maxRecoveryAttempts = dfuOptions.Value.MaxStuckDfuRecoveryRetryAttempts;

        // Handlers are registered only in a room client context. Elsewhere the service subscribes
        // to no events.
        if (clientContextProvider.IsRoom)
        {
            subscription.RegisterBlocking<DeviceAttached>(HandleDeviceAttached)
                        .RegisterBlocking<DeviceUpdated>(HandleDeviceUpdated);
        }
    }

    private void HandleDeviceAttached(DeviceAttached deviceAttached)
    {
        HandleDeviceData(deviceAttached.Properties);
    }

    private void HandleDeviceUpdated(DeviceUpdated deviceUpdated)
    {
        HandleDeviceData(deviceUpdated.Properties);
    }

    private void HandleDeviceData(DeviceData deviceData)
    {
        // This call must come before the state is recorded. RecoverIfNeeded compares against the
        // previous state, and storing the new state first would make every stuck report look like
        // a repeat.
        RecoverIfNeeded(deviceData);

        lastDeviceState[deviceData.DeviceId] = deviceData.State;
    }

    private void RecoverIfNeeded(DeviceData deviceData)
    {
        if (deviceData.State == DeviceState.DfuMode)
        {
            stuckDeviceRecoveryCount[deviceData.DeviceId] = 0;
            return;
        }

        if (deviceData.State != DeviceState.StuckDfuMode)
        {
            return;
        }

        // Only a transition into StuckDfuMode counts. Further stuck reports while the device is
        // already stuck publish nothing, so a device that stays stuck triggers one request per
        // transition.
        if (lastDeviceState.TryGetValue(deviceData.DeviceId, out var lastState) && lastState == deviceData.State)
        {
            return;
        }

        // With a limit of 3, successive stuck transitions give counts 1, 2 and 3 and publish each
        // time. A fourth gives 4, which exceeds 3 and is ignored until a DfuMode report resets the
        // count to 0.
        var recoverCount = stuckDeviceRecoveryCount.GetValueOrDefault(deviceData.DeviceId) + 1;
        if (recoverCount > maxRecoveryAttempts)
        {
            return;
        }

        logger.LogInformation("Device {DeviceId} is in StuckDfuMode. Attempt {recoverCount}/{maxAttempts} to perform recovery by scheduling DFU", deviceData.DeviceId, recoverCount, maxRecoveryAttempts);
        subscription.Publish(new ScheduleDfuRequested
        {
            Id = Guid.NewGuid(),
            DeviceId = deviceData.DeviceId,
            DfuType = DfuExecutionType.Automatic,
            IsTimeToExecuteDfu = true,
            SilentUpdate = true,
        });

        // The count is stored only after a request is published, so it never rises past the limit.
        stuckDeviceRecoveryCount[deviceData.DeviceId] = recoverCount;
    }

    private readonly int maxRecoveryAttempts;
    private readonly ConcurrentDictionary<string, int> stuckDeviceRecoveryCount = [];
    private readonly ConcurrentDictionary<string, DeviceState> lastDeviceState = [];
}
