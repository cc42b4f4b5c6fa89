/*
 * Watches two WMI trace classes, one for process starts and one for stops, each through its own
 * ManagementEventWatcher, and raises ProcessStarted or ProcessStopped only for names in the
 * watched set. Start replaces any earlier watchers and the name set under one lock; Stop and
 * Dispose stop and release both watchers. The handlers read the name set on each event, so a later
 * Start changes the filter for new events.
 */
using System.Management;
using System.Runtime.Versioning;
using CallControl.Utilities;
using Microsoft.Extensions.Logging;

namespace CallControl.CallControlProvider.Services;

/// <summary>
/// Reports the start and stop of the watched processes from the WMI process traces (Win32_ProcessStartTrace and
/// Win32_ProcessStopTrace), by process name without its ".exe".
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WmiProcessEventWatcher : IProcessEventWatcher
{
    private readonly ILogger<WmiProcessEventWatcher> logger;
    private readonly object watchersLock = new();
    /// <summary>
    /// Case-insensitive, so "teams" matches a trace name "Teams"; replaced whole by Start rather
    /// than mutated.
    /// </summary>
    private HashSet<string> processNames = new(StringComparer.OrdinalIgnoreCase);
    private ManagementEventWatcher? startWatcher;
    private ManagementEventWatcher? stopWatcher;

    public WmiProcessEventWatcher(ILogger<WmiProcessEventWatcher> logger)
    {
        this.logger = logger;
    }

    public event Action<string>? ProcessStarted;

    public event Action<string>? ProcessStopped;

    public void Start(IEnumerable<string> processNames)
    {
        lock (watchersLock)
        {
            // Re-entering the lock is allowed, so a second Start first tears down the previous
            // pair of watchers.
            Stop();
            this.processNames = new HashSet<string>(processNames, StringComparer.OrdinalIgnoreCase);
            startWatcher = Watch("Win32_ProcessStartTrace", name => ProcessStarted?.Invoke(name));
            stopWatcher = Watch("Win32_ProcessStopTrace", name => ProcessStopped?.Invoke(name));
        }
    }

    public void Stop()
    {
        lock (watchersLock)
        {
            // Either watcher may be null before the first Start or after a Stop.
            foreach (var watcher in new[] { startWatcher, stopWatcher })
            {
                watcher?.Stop();
                watcher?.Dispose();
            }

            startWatcher = null;
            stopWatcher = null;
        }
    }

    public void Dispose() => Stop();

    private ManagementEventWatcher Watch(string traceClass, Action<string> raise)
    {
        var watcher = new ManagementEventWatcher(new WqlEventQuery($"SELECT ProcessName FROM {traceClass}"));
        watcher.EventArrived += (_, e) =>
        {
            // "Teams.exe" becomes "Teams"; a missing ProcessName becomes the empty string, which
            // matches only if the empty string was passed to Start.
            var name = Path.GetFileNameWithoutExtension(e.NewEvent["ProcessName"] as string ?? string.Empty);
            if (processNames.Contains(name))
            {
                logger.LogDebug("{TraceClass}: {ProcessName}", traceClass, name);
                // Runs on the WMI event thread, so subscribers are called from that thread.
                raise(name);
            }
        };
        watcher.Start();
        return watcher;
    }
}
