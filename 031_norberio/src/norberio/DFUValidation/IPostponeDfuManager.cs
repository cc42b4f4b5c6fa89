/*
 * Declares the coordinator for postponed DFU. It exposes three concurrent maps keyed by string for
 * postpone data, pending postpone data and devices with an active DFU. It takes callbacks to start
 * a check now or to try scheduling a DFU, so the decision to start stays with the caller.
 */
using LensControlService.Events;
using LensControlService.Utilities;
using System.Collections.Concurrent;

namespace LensControlService.DfuValidation;

public interface IPostponeDfuManager
{
    ConcurrentDictionary<string, PostponeUpdateData> PostponeDataPairs { get; }
    ConcurrentDictionary<string, PostponeUpdateData> PendingDfuPostponeData { get; }
    ConcurrentDictionary<string, bool> DevicesWithActiveDfu { get; }

    void Save();

    /// <summary>
    /// Takes a synchronous Action&lt;string&gt;, while HandlePostponedDfuRequestedAsync takes an
    /// awaitable Func&lt;string, Task&gt;.
    /// </summary>
    Task RestartWaitingForUnfinishedPostponesAsync(
        Action<string> startDfuCheckNow,
        CancellationToken cancellationToken);

    void HandleDfuSucceeded(string deviceId);
    void HandleDfuFailed(string deviceId);
    bool IsDfuActiveForDevice(string deviceId);
    void ClearPostponeStatusForDevice(string deviceId);
    void UpdatePostponeData(PoliciesUpdatePostponeChanged policyChanged);
    Task HandlePostponedDfuRequestedAsync(
        PostponeDFURequested requested,
        Func<string, Task> startDfuCheckNow,
        Func<bool, string, string, string, bool, bool, bool, Task<bool>> tryScheduleDfuAsync,
        CancellationToken gracefulShutdownToken);

    /// <summary>
    /// The caller passes the device map and a requirements check for overdue postpones. The
    /// seven-argument tryScheduleDfuAsync has the same shape as the one in
    /// HandlePostponedDfuRequestedAsync.
    /// </summary>
    Task ExecuteOverduePostponesAsync(
        ConcurrentDictionary<string, DeviceData> devicesData,
        Func<DeviceData, List<DFUWarning>, Task> checkRequirementsForOverdueAsync,
        Func<bool, string, string, string, bool, bool, bool, Task<bool>> tryScheduleDfuAsync,
        CancellationToken gracefulShutdownToken);
}
