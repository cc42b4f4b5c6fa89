/*
 * Keeps three per-device maps. PostponeDataPairs is loaded from the object database at
 * construction and saved after each change. PendingDfuPostponeData and DevicesWithActiveDfu live
 * only in memory and follow a scheduled update until HandleDfuSucceeded or HandleDfuFailed clears
 * them. Policy changes land in UpdatePostponeData and user postpones in
 * HandlePostponedDfuRequestedAsync. ExecuteOverduePostponesAsync later schedules the updates whose
 * postpones are used up and whose wait has passed, and RestartWaitingForUnfinishedPostponesAsync
 * resumes unexpired waits after a restart.
 */
using System.Collections.Concurrent;
using LensControlService.Events;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.DfuValidation;

/// <summary>
/// Keeps, per device, the update policy and how the user postponed its firmware update (saved in the DFU folder):
/// a postpone lasts Dfu:PostponeDfuInHours; once a policy's allowed postpones are used up, the update is scheduled.
/// </summary>
public sealed class PostponeDfuManager : IPostponeDfuManager
{
    /// <summary>
    /// The postpone data is stored under this name inside DfuProgramDataPath.
    /// </summary>
    private const string PostponeDataFileName = "PostponeDFUData";

    private readonly ILogger<PostponeDfuManager> logger;
    private readonly IObjectDatabase database;
    private readonly string dfuProgramDataPath;
    private readonly TimeSpan postponeDuration;
    /// <summary>
    /// Every reading of the current time and every delay goes through this provider, so
    /// substituting it moves both together.
    /// </summary>
    private readonly TimeProvider timeProvider;

    public PostponeDfuManager(ILogger<PostponeDfuManager> logger, IObjectDatabase database, IOptions<ConstantsOptions> constantsOptions,
        IOptions<DfuOptions> dfuOptions, TimeProvider? timeProvider = null)
    {
        this.logger = logger;
        this.database = database;
        this.dfuProgramDataPath = constantsOptions.Value.DfuProgramDataPath;
        this.postponeDuration = TimeSpan.FromHours(dfuOptions.Value.PostponeDfuInHours);
        this.timeProvider = timeProvider ?? TimeProvider.System;
        PostponeDataPairs = database.Read<ConcurrentDictionary<string, PostponeUpdateData>>(PostponeDataFileName, dfuProgramDataPath);
    }

    public ConcurrentDictionary<string, PostponeUpdateData> PostponeDataPairs { get; }

    public ConcurrentDictionary<string, PostponeUpdateData> PendingDfuPostponeData { get; } = new();

    public ConcurrentDictionary<string, bool> DevicesWithActiveDfu { get; } = new();

    /// <summary>
    /// ReleaseNotesUrl is not compared. Two policies that differ only there count as the same.
    /// </summary>
    public static bool IsSamePolicy(PoliciesUpdatePostponeChanged policy, PostponeUpdateData data) =>
        policy.AllowUpdatePostponeTimes == data.AllowedNumberOfPostpones && policy.UseLatest == data.UseLatest &&
        policy.Version == data.Version && policy.ArchiveUrl == data.ArchiveUrl &&
        policy.IgnorePolicyDfuAndUseReleaseChannel == data.IgnorePolicyDfuAndUseReleaseChannel;

    /// <summary>
    /// Writes the whole dictionary each time, not only the changed entry.
    /// </summary>
    public void Save() => database.Save(PostponeDataPairs, PostponeDataFileName, dfuProgramDataPath);

    public async Task RestartWaitingForUnfinishedPostponesAsync(Action<string> startDfuCheckNow, CancellationToken cancellationToken)
    {
        // The waits run concurrently, one per device. Entries with no finish time, or a finish
        // time already past, are skipped without calling the callback. Cancelling ends the pending
        // delays with an exception, and their callbacks never run.
        await Task.WhenAll(PostponeDataPairs.Select(async pair =>
        {
            if (pair.Value.DateWhenPostponeFinishes is { } finishes && finishes > timeProvider.GetUtcNow().UtcDateTime)
            {
                await WaitUntilAsync(finishes, cancellationToken);
                startDfuCheckNow(pair.Key);
            }
        }));
    }

    public void HandleDfuSucceeded(string deviceId)
    {
        // On success the pending copy is simply dropped, so it is not written back into the saved
        // data.
        DevicesWithActiveDfu.TryRemove(deviceId, out _);
        PendingDfuPostponeData.TryRemove(deviceId, out _);
    }

    public void HandleDfuFailed(string deviceId)
    {
        DevicesWithActiveDfu.TryRemove(deviceId, out _);
        // On failure the pending data is put back into the saved map and written, so the device
        // keeps its postpone state.
        if (PendingDfuPostponeData.TryRemove(deviceId, out var pending))
        {
            PostponeDataPairs[deviceId] = pending;
            Save();
        }
    }

    public bool IsDfuActiveForDevice(string deviceId) => DevicesWithActiveDfu.ContainsKey(deviceId);

    public void ClearPostponeStatusForDevice(string deviceId)
    {
        // Saves only when there is something to reset. The policy fields are kept.
        if (PostponeDataPairs.TryGetValue(deviceId, out var data) && (data.NumberOfPostpones != 0 || data.DateWhenPostponeFinishes is not null))
        {
            data.NumberOfPostpones = 0;
            data.DateWhenPostponeFinishes = null;
            Save();
        }
    }

    public void UpdatePostponeData(PoliciesUpdatePostponeChanged policyChanged)
    {
        // Only the policy fields are overwritten. NumberOfPostpones and DateWhenPostponeFinishes
        // survive a policy change.
        var data = PostponeDataPairs.GetOrAdd(policyChanged.DeviceId, _ => new PostponeUpdateData());
        data.AllowedNumberOfPostpones = policyChanged.AllowUpdatePostponeTimes;
        data.UseLatest = policyChanged.UseLatest;
        data.Version = policyChanged.Version;
        data.ArchiveUrl = policyChanged.ArchiveUrl;
        data.ReleaseNotesUrl = policyChanged.ReleaseNotesUrl;
        data.IgnorePolicyDfuAndUseReleaseChannel = policyChanged.IgnorePolicyDfuAndUseReleaseChannel;
        Save();
    }

    public async Task HandlePostponedDfuRequestedAsync(PostponeDFURequested requested, Func<string, Task> startDfuCheckNow,
        Func<bool, string, string, string, bool, bool, bool, Task<bool>> tryScheduleDfuAsync, CancellationToken gracefulShutdownToken)
    {
        // Without a policy the user may postpone without limit.
        var data = PostponeDataPairs.GetOrAdd(requested.DeviceId, _ => new PostponeUpdateData { AllowedNumberOfPostpones = -1 });
        // With AllowedNumberOfPostpones -1 this test never holds. With 2 allowed and 2 used, the
        // request schedules the update at once. With 0 allowed, even the first request does.
        if (data.AllowedNumberOfPostpones >= 0 && data.NumberOfPostpones >= data.AllowedNumberOfPostpones)
        {
            logger.LogInformation("[{DeviceId}] No postpone left ({NumberOfPostpones} of {AllowedNumberOfPostpones}), updating now",
                requested.DeviceId, data.NumberOfPostpones, data.AllowedNumberOfPostpones);
            await ScheduleAsync(requested.DeviceId, data, tryScheduleDfuAsync);
            return;
        }

        // For example, a request at 10:00 with PostponeDfuInHours 24 sets the finish to 10:00 the
        // next day and raises the count by one.
        data.NumberOfPostpones++;
        data.DateWhenPostponeFinishes = timeProvider.GetUtcNow().UtcDateTime + postponeDuration;
        Save();
        logger.LogInformation("[{DeviceId}] Firmware update postponed until {DateWhenPostponeFinishes} ({NumberOfPostpones} of {AllowedNumberOfPostpones})",
            requested.DeviceId, data.DateWhenPostponeFinishes, data.NumberOfPostpones, data.AllowedNumberOfPostpones);
        // The check runs once right away and once after the wait ends. Cancelling the wait throws,
        // and the second check is skipped.
        await startDfuCheckNow(requested.DeviceId);
        await WaitUntilAsync(data.DateWhenPostponeFinishes.Value, gracefulShutdownToken);
        await startDfuCheckNow(requested.DeviceId);
    }

    public async Task ExecuteOverduePostponesAsync(ConcurrentDictionary<string, DeviceData> devicesData,
        Func<DeviceData, List<DFUWarning>, Task> checkRequirementsForOverdueAsync,
        Func<bool, string, string, string, bool, bool, bool, Task<bool>> tryScheduleDfuAsync, CancellationToken gracefulShutdownToken)
    {
        var now = timeProvider.GetUtcNow().UtcDateTime;
        foreach (var (deviceId, data) in PostponeDataPairs)
        {
            // Only limited policies whose postpones are all used and whose finish time is now or
            // earlier count as overdue.
            bool overdue = data.AllowedNumberOfPostpones >= 0 && data.NumberOfPostpones >= data.AllowedNumberOfPostpones &&
                data.DateWhenPostponeFinishes is { } finishes && finishes <= now;
            // Devices that are not connected, or that already have an update running, wait for a
            // later call.
            if (!overdue || !devicesData.TryGetValue(deviceId, out var deviceData) || IsDfuActiveForDevice(deviceId))
            {
                continue;
            }

            List<DFUWarning> statuses = [];
            await checkRequirementsForOverdueAsync(deviceData, statuses);
            // Any blocking warning skips the device for this pass only. It is checked again on the
            // next call.
            if (statuses.Intersect(DFUWarningUtilities.WarningsBlockingDFU).Any())
            {
                logger.LogInformation("[{DeviceId}] Overdue postponed update cannot start: {Statuses}", deviceId, string.Join(", ", statuses));
                continue;
            }

            await ScheduleAsync(deviceId, data, tryScheduleDfuAsync);
        }
    }

    private async Task ScheduleAsync(string deviceId, PostponeUpdateData data, Func<bool, string, string, string, bool, bool, bool, Task<bool>> tryScheduleDfuAsync)
    {
        // The device is marked active before the call, so overdue passes running meanwhile skip
        // it.
        DevicesWithActiveDfu[deviceId] = true;
        PendingDfuPostponeData[deviceId] = data;
        // UseLatest defaults to true when the policy leaves it null, and the fifth argument tells
        // whether the policy set it at all. A false result undoes the marks through
        // HandleDfuFailed.
        if (!await tryScheduleDfuAsync(data.UseLatest ?? true, deviceId, data.Version, data.ArchiveUrl, data.UseLatest is not null, false, true))
        {
            HandleDfuFailed(deviceId);
        }
    }

    private Task WaitUntilAsync(DateTime utcTime, CancellationToken cancellationToken)
    {
        var delay = utcTime - timeProvider.GetUtcNow().UtcDateTime;
        // A time already past completes at once instead of passing a negative delay.
        return delay > TimeSpan.Zero ? Task.Delay(delay, timeProvider, cancellationToken) : Task.CompletedTask;
    }
}
