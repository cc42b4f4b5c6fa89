using System.Collections.Concurrent;
using LensControlService.Events;
using LensControlService.Interfaces.Configuration;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.DfuExecution;

/// <summary>
/// Keeps the devices that can take a firmware update and runs their update requests one after another, each through
/// a <see cref="DfuRequestHandler"/>. A request is announced Scheduled; at its turn the device is prepared (Preparing;
/// one that the device library prepares, PolyBusDfu, until the library has put it in DFU mode), and after
/// StandaloneDfu:AdditionalDelayBeforeDfuInSeconds the handler gets the firmware and runs the executor. The
/// request ends Completed, Failed or Cancelled (once: the handler's own Failed or Cancelled, else the scheduler's); it can
/// be cancelled until the executor runs. When the update of a device on a stepped upgrade path
/// (<see cref="FirmwareUpdateRequestChanged"/>) has completed and the device is back with one of the path's versions,
/// <see cref="DfuStepSucceeded"/> goes out, until the path ends (<see cref="SteppedUpgradesTerminated"/>).
/// </summary>
internal sealed class DfuScheduler : IDfuDeviceProvider, IDisposable
{
    private readonly IServiceProvider serviceProvider;
    private readonly ISubscription subscription;
    private readonly ConstantsOptions constantsOptions;
    private readonly ILogger<DfuScheduler> logger;
    private readonly TimeSpan delayBeforeDfu;
    private readonly ConcurrentDictionary<string, DeviceData> devices = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<Guid, DfuData> requests = new();
    private readonly ConcurrentDictionary<string, SteppedDfuExecutionState> steppedUpgrades = new(StringComparer.OrdinalIgnoreCase);
    private readonly SemaphoreSlim oneDfuAtATime = new(1, 1);

    public DfuScheduler(IServiceProvider serviceProvider, ISubscription subscription, ConstantsOptions constantsOptions)
    {
        this.serviceProvider = serviceProvider;
        this.subscription = subscription;
        this.constantsOptions = constantsOptions;
        this.logger = serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger<DfuScheduler>();
        var standaloneDfuOptions = serviceProvider.GetService<IOptions<StandaloneDfuOptions>>()?.Value;
        this.delayBeforeDfu = TimeSpan.FromSeconds(standaloneDfuOptions?.AdditionalDelayBeforeDfuInSeconds ?? 0);
    }

    public void AddDevice(DeviceData deviceData)
    {
        this.devices[deviceData.DeviceId] = deviceData;
        if (this.steppedUpgrades.TryGetValue(deviceData.DeviceId, out var stepped) && stepped.DFUStatus.ScheduleStatus == DfuStatus.Completed
            && stepped.SteppedVersionsList.Contains(deviceData.FirmwareVersion) && deviceData.FirmwareVersion != stepped.DFUStatus.FirmwareVersion
            && this.steppedUpgrades.TryUpdate(deviceData.DeviceId, stepped with { DFUStatus = new() }, stepped))
        {
            this.logger.LogInformation("[Device Update] [{DeviceId}] Step to {FirmwareVersion} of the stepped upgrade to {TargetVersion} succeeded",
                deviceData.DeviceId, deviceData.FirmwareVersion, stepped.SteppedVersionsList[^1]);
            this.subscription.Publish(new DfuStepSucceeded
            {
                DeviceId = deviceData.DeviceId,
                Pid = deviceData.LensProductId,
                CurrentVersion = deviceData.FirmwareVersion,
                TargetVersion = stepped.SteppedVersionsList[^1],
            });
        }
    }

    /// <summary>
    /// The firmware that a device is to be updated to changed: with upgrade steps, the device is on a stepped path
    /// to the last of them (while a completed step waits for the device to come back, the path keeps its versions).
    /// </summary>
    public void SetSteppedUpgrade(FirmwareUpdateRequestChanged changed)
    {
        if (changed.SteppedVersionsList.Count == 0)
        {
            this.steppedUpgrades.TryRemove(changed.DeviceId, out _);
            return;
        }

        this.steppedUpgrades.AddOrUpdate(
            changed.DeviceId,
            _ => new SteppedDfuExecutionState { DeviceId = changed.DeviceId, SteppedVersionsList = changed.SteppedVersionsList },
            (_, stepped) => stepped with
            {
                SteppedVersionsList = stepped.DFUStatus.ScheduleStatus == DfuStatus.Completed
                    ? [.. stepped.SteppedVersionsList.Union(changed.SteppedVersionsList)] : changed.SteppedVersionsList,
            });
    }

    public void EndSteppedUpgrade(SteppedUpgradesTerminated terminated) => this.steppedUpgrades.TryRemove(terminated.DeviceId, out _);

    public void RemoveDevice(string deviceId) => this.devices.TryRemove(deviceId, out _);

    public DeviceData? GetDevice(string deviceId) => this.devices.GetValueOrDefault(deviceId);

    public IReadOnlyList<DeviceData> GetAllDevices() => [.. this.devices.Values];

    public void ScheduleDfu(ScheduleDfuRequested request)
    {
        var status = new DfuStatusChanged
        {
            DfuRequestId = request.Id,
            DeviceId = request.DeviceId,
            FirmwareVersion = request.FirmwareVersion,
            ScheduleStatus = DfuStatus.Scheduled,
        };
        if (this.GetDevice(request.DeviceId) is not { } deviceData)
        {
            this.logger.LogWarning("[Device Update] [{DeviceId}] Cannot schedule DFU {DfuRequestId}: the device is not attached", request.DeviceId, request.Id);
            this.subscription.Publish(status with { ScheduleStatus = DfuStatus.Failed, FailedToStartStatus = DfuFailedToStartEvents.ConfiguringDeviceFailed });
            return;
        }

        var dfuData = new DfuData
        {
            Request = request,
            DeviceData = deviceData,
            LanguageId = request.LanguageId,
            StatusChange = status with { LensDeviceId = deviceData.LensDeviceId },
        };
        if (!this.requests.TryAdd(request.Id, dfuData))
        {
            return;
        }

        this.logger.LogInformation("[Device Update] [{DeviceId}] DFU {DfuRequestId} scheduled ({DfuType})", request.DeviceId, request.Id, request.DfuType);
        this.subscription.Publish(dfuData.StatusChange);
        _ = Task.Run(() => this.RunAsync(dfuData));
    }

    /// <summary>
    /// Cancels a request that waits for its turn, is being prepared or downloads its firmware.
    /// </summary>
    public void CancelDfu(Guid dfuRequestId)
    {
        if (this.requests.TryGetValue(dfuRequestId, out var dfuData))
        {
            this.logger.LogInformation("[Device Update] [{DeviceId}] Cancelling DFU {DfuRequestId}", dfuData.DeviceData.DeviceId, dfuRequestId);
            dfuData.Cancellation.Cancel();
        }
    }

    /// <summary>
    /// The device of a request could not be prepared for its update: the request fails before it starts.
    /// </summary>
    public void PreparingForDfuFailedStatusUpdate(string deviceId)
    {
        foreach (var dfuData in this.requests.Values.Where(d => d.DeviceData.DeviceId == deviceId))
        {
            dfuData.StatusChange = dfuData.StatusChange with { FailedToStartStatus = DfuFailedToStartEvents.ConfiguringDeviceFailed };
            dfuData.Cancellation.Cancel();
        }
    }

    public void Dispose()
    {
        foreach (var dfuData in this.requests.Values)
        {
            dfuData.Cancellation.Cancel();
        }
    }

    private async Task RunAsync(DfuData dfuData)
    {
        var result = DfuStatus.Cancelled;
        var handlerSubscription = new HandlerSubscription(this.subscription);
        try
        {
            await this.oneDfuAtATime.WaitAsync(dfuData.Cancellation.Token);
            try
            {
                this.subscription.Publish(dfuData.StatusChange with { ScheduleStatus = DfuStatus.Preparing });
                while (dfuData.DeviceData.DfuProtocol == DeviceDfuProtocol.PolyBusDfu
                    && this.GetDevice(dfuData.DeviceData.DeviceId) is { State: not DeviceState.DfuMode })
                {
                    await Task.Delay(100, dfuData.Cancellation.Token);
                }

                await Task.Delay(this.delayBeforeDfu, dfuData.Cancellation.Token);
                var handler = new DfuRequestHandler(this.serviceProvider, handlerSubscription, dfuData, dfuData.Cancellation, this.constantsOptions);
                result = await handler.ExecuteDfuRequest();
            }
            finally
            {
                this.oneDfuAtATime.Release();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "[Device Update] [{DeviceId}] DFU {DfuRequestId} failed", dfuData.DeviceData.DeviceId, dfuData.Request.Id);
            result = DfuStatus.Failed;
        }
        finally
        {
            this.requests.TryRemove(dfuData.Request.Id, out _);
        }

        var finalStatus = result switch
        {
            DfuStatus.Finished or DfuStatus.NotNeeded => DfuStatus.Completed,
            DfuStatus.Cancelled when dfuData.StatusChange.FailedToStartStatus is null => DfuStatus.Cancelled,
            _ => DfuStatus.Failed,
        };
        this.logger.LogInformation("[Device Update] [{DeviceId}] DFU {DfuRequestId} ended {Result}", dfuData.DeviceData.DeviceId, dfuData.Request.Id, finalStatus);
        if (!handlerSubscription.EndedRequest)
        {
            this.subscription.Publish(dfuData.StatusChange with { ScheduleStatus = finalStatus });
        }

        // A completed step of a stepped upgrade (not a language change), with the firmware that the device ran before:
        // announced when the device runs another.
        if (finalStatus == DfuStatus.Completed && string.IsNullOrEmpty(dfuData.Request.LanguageId)
            && this.steppedUpgrades.TryGetValue(dfuData.DeviceData.DeviceId, out var stepped))
        {
            this.steppedUpgrades.TryUpdate(dfuData.DeviceData.DeviceId,
                stepped with { DFUStatus = dfuData.StatusChange with { ScheduleStatus = finalStatus, FirmwareVersion = dfuData.DeviceData.FirmwareVersion } }, stepped);
        }
    }

    /// <summary>
    /// The bus as a request's <see cref="DfuRequestHandler"/> publishes on it, noting when the handler itself ended the
    /// request (Failed or Cancelled, with its details), which then gets no second final status.
    /// </summary>
    private sealed class HandlerSubscription(ISubscription subscription) : ISubscription
    {
        public bool EndedRequest { get; private set; }

        public void Publish(IEvent outgoingEvent)
        {
            this.EndedRequest |= outgoingEvent is DfuStatusChanged { ScheduleStatus: DfuStatus.Failed or DfuStatus.Cancelled };
            subscription.Publish(outgoingEvent);
        }

        public ISubscription RegisterBlocking<T>(Action<T> handler) where T : IEvent => subscription.RegisterBlocking(handler);

        public ISubscription RegisterNonBlocking<T>(Func<T, Task> handler) where T : IEvent => subscription.RegisterNonBlocking(handler);

        public Task WaitForEventsAsync(CancellationToken cancellationToken) => subscription.WaitForEventsAsync(cancellationToken);

        public void Dispose()
        {
        }
    }
}
