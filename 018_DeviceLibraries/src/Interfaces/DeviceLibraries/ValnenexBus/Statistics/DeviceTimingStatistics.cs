using LensControlService.Utilities;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.DeviceLibraries.ValnenexBus.Statistics;

/// <summary>
/// Records each device's time from first sighting to Online and counts notifications per type,
/// logging both at Trace level.
/// </summary>
public sealed class DeviceTimingStatistics
{
    #region Fields

    private readonly ConcurrentDictionary<string, DeviceTimingInfo> deviceTimingInfo;
    private readonly ConcurrentDictionary<string, int> notificationCounters;
    private readonly Lock statsLock;
    private int totalNotifications;
    private int lastLoggedTotalNotifications;
    /// <summary>
    /// lastLoggedPerType and lastLoggedTotalNotifications are changed only while statsLock is held.
    /// </summary>
    private readonly Dictionary<string, int> lastLoggedPerType;
    private DateTime lastStatsLogged;
    private readonly ILogger logger;
    private readonly Func<DateTime> utcNow;

    private const int StatsLogIntervalSeconds = 60;

    #endregion

    #region Private Type Definitions

    private class DeviceTimingInfo
    {
        public DeviceTimingInfo(string deviceId, DeviceState initialState, DateTime firstSeen)
        {
            DeviceId = deviceId;
            // Starts empty and is replaced only by a non-empty name.
            DeviceName = "";
            FirstSeen = firstSeen;
            InitialState = initialState;
        }

        public string DeviceId { get; }
        public string DeviceName { get; set; } = null!;
        public DateTime FirstSeen { get; }
        public DateTime? OnlineTime { get; set; }
        /// <summary>
        /// Null until the device reaches Online. Example: first seen at 10:00:00.000 and online at
        /// 10:00:01.250 gives 1.25 s.
        /// </summary>
        public TimeSpan? TimeToOnline => OnlineTime.HasValue ? OnlineTime.Value - FirstSeen : null;
        /// <summary>
        /// Fixed at first sighting, because GetOrAdd creates the entry only once.
        /// </summary>
        public DeviceState InitialState { get; }
    }

    #endregion

    #region Public Methods

    public DeviceTimingStatistics(ILogger logger, Func<DateTime>? utcNowProvider = null)
    {
        deviceTimingInfo = new ConcurrentDictionary<string, DeviceTimingInfo>();
        notificationCounters = new ConcurrentDictionary<string, int>();
        statsLock = new Lock();
        lastLoggedPerType = new Dictionary<string, int>(StringComparer.Ordinal);
        // MinValue makes the first TrackNotification pass the interval check immediately.
        lastStatsLogged = DateTime.MinValue;
        this.logger = logger;
        utcNow = utcNowProvider ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// Schedules logging of device timing statistics to occur after 60 seconds. Fire-and-forget: the scheduled
    /// task may complete concurrently with application shutdown, so losing the log on shutdown is acceptable.
    /// Cancel <paramref name="cancellationToken"/> to cut the wait short.
    /// </summary>
    public void ScheduleDeferredLogging(CancellationToken cancellationToken = default)
    {
        // Runs on the thread pool. Only the delay observes the token, and each call schedules its
        // own independent log.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(StatsLogIntervalSeconds), cancellationToken);
                await LogAllTimingStatisticsAsync();
            }
            catch (OperationCanceledException)
            {
                // Cancelled via the token; nothing to log.
            }
            catch (Exception e)
            {
                // Nothing awaits this task, so failures are logged here and not rethrown.
                logger.LogDebug(e, "Error logging device timing statistics");
            }
        }, CancellationToken.None);
    }

    /// <summary>
    /// Tracks a notification event for statistics. Logs the statistics if the
    /// Stats Log interval has elapsed since the last logging.
    /// </summary>
    public void TrackNotification(string notificationType, string deviceId)
    {
        if (string.IsNullOrEmpty(notificationType))
        {
            // Null or empty values are counted under "unknown" because dictionary keys cannot be
            // null.
            notificationType = "unknown";
        }
        if (string.IsNullOrEmpty(deviceId))
        {
            deviceId = "unknown";
        }

        // Under contention the update delegate may run more than once, but the stored count still
        // rises by exactly one per call.
        notificationCounters.AddOrUpdate(notificationType, 1, (_, count) => count + 1);
        Interlocked.Increment(ref totalNotifications);

        // Log stats periodically to avoid excessive logging, but only when the set of
        // notification types or total count has changed since the last log.
        var now = utcNow();
        // Cheap unlocked check first. It is repeated under the lock so only one thread logs per
        // interval.
        if ((now - lastStatsLogged).TotalSeconds >= StatsLogIntervalSeconds)
        {
            using var scope = statsLock.EnterScope();
            if ((now - lastStatsLogged).TotalSeconds >= StatsLogIntervalSeconds)
            {
                if (HaveNotificationStatsChanged())
                {
                    // The id given is only the device whose notification crossed the interval; the
                    // counts cover all devices.
                    LogNotificationStats(deviceId);
                    SnapshotCurrentNotificationStats();
                }
                // Advance the interval even if nothing changed so the next check happens after the next full interval.
                lastStatsLogged = now;
            }
        }
    }

    /// <summary>
    /// Tracks a device state change for statistics.
    /// </summary>
    public void TrackDeviceState(string deviceId, string deviceName, DeviceState state)
    {
        // The factory may run more than once under contention, but only one entry is kept. The
        // first state seen sets InitialState and FirstSeen.
        var timingInfo = deviceTimingInfo.GetOrAdd(deviceId, id => new DeviceTimingInfo(id, state, utcNow()));

        // Update the device name when provided (e.g. from an explicit state report). The name intentionally
        // defaults to an empty string rather than the device ID so that state changes that don't carry a name
        // (such as device removal notifications) don't overwrite a known name.
        if (!string.IsNullOrEmpty(deviceName))
        {
            timingInfo.DeviceName = deviceName;
        }

        // Only the first Online report records a time and logs. Later Online reports are ignored,
        // even after the device went offline.
        if (state == DeviceState.Online && !timingInfo.OnlineTime.HasValue)
        {
            timingInfo.OnlineTime = utcNow();
            LogDeviceTimingInfo(deviceId);
        }
    }

    // This method may be invoked when the application is shutting down.
    public Task LogAllTimingStatisticsAsync()
    {
        // Runs on the thread pool so the caller is not blocked waiting for statsLock.
        return Task.Run(LogAllTimingStatistics);
    }

    /// <summary>
    /// Logs statistics about device timing information and notification processing.
    /// </summary>
    public void LogAllTimingStatistics()
    {
        using var scope = statsLock.EnterScope();

        // Nothing to report if we should not log.
        if (!logger.IsEnabled(LogLevel.Trace))
        {
            // Returning here also leaves the snapshot untouched, so the next Trace-enabled log
            // still sees the change.
            return;
        }

        // Notification counts are logged only when they changed; device timing below is logged on
        // every call.
        if (HaveNotificationStatsChanged())
        {
            LogNotificationStats("all");
            SnapshotCurrentNotificationStats();
        }

        // Log device timing statistics
        var onlineDevices = deviceTimingInfo.Values.Where(t => t.OnlineTime.HasValue).OrderByDescending(t => t.TimeToOnline).ToList();
        var pendingDevices = deviceTimingInfo.Values.Where(t => !t.OnlineTime.HasValue).ToList();

        if (onlineDevices.Any())
        {
            // Non-null is guaranteed by the OnlineTime filter above.
            var avgTimeToOnline = onlineDevices.Average(t => t.TimeToOnline!.Value.TotalMilliseconds);
            var maxTimeToOnline = onlineDevices.Max(t => t.TimeToOnline!.Value.TotalMilliseconds);
            var minTimeToOnline = onlineDevices.Min(t => t.TimeToOnline!.Value.TotalMilliseconds);
            logger.LogTrace(
                "[ValnenexBus] Device initialization statistics - Online devices: {OnlineCount}, Pending devices: {PendingCount}, Average time to online: {AvgTime:F2}ms, Min: {MinTime:F2}ms, Max: {MaxTime:F2}ms",
                onlineDevices.Count, pendingDevices.Count, avgTimeToOnline, minTimeToOnline, maxTimeToOnline);

            // Log slow devices which may have issues
            foreach (var device in onlineDevices.Where(t => t.TimeToOnline!.Value.TotalSeconds > 1).Take(5))
            {
                logger.LogTrace(
                    "[ValnenexBus] Slow device initialization - Device: {DeviceName} ({DeviceId}), Time to online: {TimeToOnline:g}, Initial state: {InitialState}",
                    device.DeviceName, device.DeviceId, device.TimeToOnline, device.InitialState);
            }
        }
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Returns true if the total notification count or the per-type counts differ from the
    /// values captured in the previous log
    /// </summary>
    private bool HaveNotificationStatsChanged()
    {
        if (totalNotifications != lastLoggedTotalNotifications)
        {
            return true;
        }

        foreach (var (notificationType, count) in notificationCounters)
        {
            // A type missing from the snapshot counts as a change.
            if (!lastLoggedPerType.TryGetValue(notificationType, out var lastCount) || lastCount != count)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Captures the current notification counts so a later log is skipped until the notification mix changes.
    /// </summary>
    private void SnapshotCurrentNotificationStats()
    {
        lastLoggedTotalNotifications = totalNotifications;
        // The snapshot is rebuilt in full so types are compared against the latest counts only.
        lastLoggedPerType.Clear();
        foreach (var (notificationType, count) in notificationCounters)
        {
            lastLoggedPerType[notificationType] = count;
        }
    }

    private void LogNotificationStats(string currentDeviceId)
    {
        if (logger.IsEnabled(LogLevel.Trace))
        {
            var stats = string.Join(", ",
                        notificationCounters.Select(kv => $"{kv.Key}: {kv.Value}"));
            logger.LogTrace(
                "[ValnenexBus] Notification statistics - Total processed: {Total}, {DeviceIdLabel}: {DeviceId}, Breakdown: {Stats}",
                totalNotifications, !string.IsNullOrEmpty(currentDeviceId) ? "Device" : "No specific device", currentDeviceId, stats);
        }
    }

    private void LogDeviceTimingInfo(string deviceId)
    {
        // The indexer throws for an unknown id. This is called only right after GetOrAdd for the
        // same id.
        var timingInfo = deviceTimingInfo[deviceId];
        if (timingInfo.OnlineTime.HasValue)
        {
            var totalTime = timingInfo.TimeToOnline ?? TimeSpan.Zero;
            if (logger.IsEnabled(LogLevel.Trace))
            {
                logger.LogTrace(
                    "[ValnenexBus] Device online timing - Device: {DeviceName} ({DeviceId}), Initial State: {InitialState}, " +
                    "Time to Online: {TimeToOnline:g}, First Seen: {FirstSeen:HH:mm:ss.fff}, Online At: {OnlineAt:HH:mm:ss.fff}",
                    timingInfo.DeviceName, deviceId, timingInfo.InitialState, totalTime,
                    timingInfo.FirstSeen.ToLocalTime(), timingInfo.OnlineTime.Value.ToLocalTime());
            }
        }
    }
    #endregion
}
