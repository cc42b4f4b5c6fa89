/*
 * Keeps a list of applications, watches WMI process start and stop traces filtered to their names,
 * and raises EvtAppStarted or EvtAppStopped when a matching process appears or ends. It also
 * launches those applications after an Authenticode check, in a session and mode picked from the
 * active user, and terminates them by process id. Initialize fills the list and builds the raw WMI
 * watchers; StartMonitoring then wraps them through the injected factory and starts them.
 * RemoveMonitoredApplication rebuilds the watchers and restarts monitoring only if it was running.
 * Starting, stopping and removing apps hold startStopAppsSync.
 */
using LensControlService.Interfaces;
using LensControlService.Interfaces.Validation;
using Microsoft.Extensions.Logging;
using System.Management;
using ManagementEventArgs = LensControlService.Interfaces.ManagementEventArgs;
using System.Runtime.Versioning;
using System.Text;

namespace LensControlService.Utilities.ProcessWatcher;

[SupportedOSPlatform("windows")]
public sealed class WindowsAppMonitor(
    ILogger<WindowsAppMonitor> logger,
    IUserSessionHelper userSessionHelper,
    IAppLauncher appLauncher,
    ISignatureValidation signatureValidation,
    Func<ManagementEventWatcher, IManagementEventWatcher> watcherFactory) : IAppMonitor, IDisposable
{
    /// <summary>
    /// Shared by all members; entries are matched by FileName, and Initialize also compares
    /// FileLocation to skip duplicates.
    /// </summary>
    private readonly List<AppDetails> appsToMonitor = [];

    // Thread synchronization guard for start/stop apps.
    private readonly Lock startStopAppsSync = new();
    /// <summary>
    /// Non-null only between StartMonitoring and StopProcessWatchers, so their presence is what
    /// marks monitoring as running.
    /// </summary>
    private IManagementEventWatcher? addedProcessWatcher;
    private IManagementEventWatcher? deletedProcessWatcher;

    /// <summary>
    /// Built by ConfigureWatchers and only wrapped, not started, until StartMonitoring runs.
    /// </summary>
    private ManagementEventWatcher? addedWatcher;
    private ManagementEventWatcher? deletedWatcher;

    public event Action<AppDetails>? EvtAppStarted;
    public event Action<AppDetails>? EvtAppStopped;

    #region IDispose

    private bool disposedValue;

    /// <summary>
    /// Disposes the wrapped watchers before the raw ones they were made from; later calls do
    /// nothing once disposedValue is set.
    /// </summary>
    private void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                addedProcessWatcher?.Dispose();
                deletedProcessWatcher?.Dispose();

                addedWatcher?.Dispose();
                deletedWatcher?.Dispose();
            }

            disposedValue = true;
        }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
    #endregion IDispose

    /// <inheritdoc/>
    public void Initialize(IReadOnlyCollection<AppDetails> appDetailsCollection)
    {
        logger.LogInformation("Process monitoring Initialize() method called.");
        if (appDetailsCollection == null || appDetailsCollection.Count == 0)
        {
            return;
        }

        // Lazily evaluated, so the duplicate test against appsToMonitor runs again when AddRange
        // enumerates it.
        IEnumerable<AppDetails> newApps = appDetailsCollection.Where(a => a.FileName != null &&
            !appsToMonitor.Any(existing => existing.FileName == a.FileName && existing.FileLocation == a.FileLocation));

        if (!newApps.Any())
        {
            return;
        }

        appsToMonitor.AddRange(newApps);
        // Stops any running watchers, and Initialize does not restart them, so StartMonitoring
        // must be called afterwards.
        ConfigureWatchers();
    }

    public void RemoveMonitoredApplication(string filename)
    {
        // Captured before the rebuild, so monitoring resumes only if it was running when the call
        // began.
        bool wasWatching = addedProcessWatcher != null && deletedProcessWatcher != null;

        using (startStopAppsSync.EnterScope())
        {
            AppDetails? found = appsToMonitor.FirstOrDefault(x => x.FileName != null && x.FileName.Equals(filename, StringComparison.CurrentCultureIgnoreCase));

            if (found != null)
            {
                // A positive stored ProcessId is used as is; otherwise the launcher looks the id
                // up by filename.
                appLauncher.Terminate(found.ProcessId > 0 ? found.ProcessId : appLauncher.GetProcessId(filename));
                appsToMonitor.Remove(found);
                logger.LogDebug("Terminated application monitoring for {Filename}.", filename);
            }
            else
            {
                logger.LogDebug("No monitored application found for app '{Filename}'.", filename);
                return;
            }
        }

        // Runs outside the lock and stops the wrapped watchers, so the filter is rebuilt without
        // the removed app.
        ConfigureWatchers();

        if (wasWatching && appsToMonitor.Any())
        {
            StartMonitoring();
        }
    }

    private void ConfigureWatchers()
    {
        StopProcessWatchers();

        if (!appsToMonitor.Any())
        {
            return;
        }
        // Create processes filter
        StringBuilder appsFilter = new();
        // Add all the applications in the like statement to filter only them
        foreach (AppDetails app in appsToMonitor)
        {
            if (!string.IsNullOrEmpty(app.FileName))
            {
                // add OR operator if there is more than one
                if (appsFilter.Length > 0)
                {
                    appsFilter.Append(" OR ");
                }
                // Up to 14 characters https://learn.microsoft.com/en-us/windows/win32/etwprov/process-start
                string cutQueryName = app.FileName.Length <= 14 ? app.FileName : app.FileName[..14];
                // Backslashes and single quotes are escaped so the name stays inside the quoted
                // WQL literal.
                string escapedQueryName = cutQueryName.Replace("\\", "\\\\").Replace("'", "\\'");
                // The % wildcards make this a substring match; with two apps the filter reads
                // "ProcessName LIKE '%a.exe%' OR ProcessName LIKE '%b.exe%'".
                appsFilter.Append($"ProcessName LIKE '%{escapedQueryName}%'");
            }
        }

        logger.LogInformation("Start application monitoring with application filter: {filter}", appsFilter.ToString());

        // Create the new queries with the processes filter
        addedWatcher = new ManagementEventWatcher(new WqlEventQuery("Win32_ProcessStartTrace", new TimeSpan(0, 0, 1), appsFilter.ToString()));
        deletedWatcher = new ManagementEventWatcher(new WqlEventQuery("Win32_ProcessStopTrace", new TimeSpan(0, 0, 1), appsFilter.ToString()));
    }

    public void StartMonitoring()
    {
        // A second call while running, or a call before ConfigureWatchers has built the raw
        // watchers, returns without effect.
        if (addedWatcher == null || deletedWatcher == null || addedProcessWatcher != null || deletedProcessWatcher != null)
        {
            return;
        }
        StopProcessWatchers();

        logger.LogInformation("StartMonitoring on {AppsToMonitor} applications", appsToMonitor.Count);

        // Handlers are attached before Start so the first events are not missed.
        addedProcessWatcher = watcherFactory(addedWatcher);
        addedProcessWatcher.EventArrived += new EventHandler<ManagementEventArgs>(CheckAddedProcess);

        deletedProcessWatcher = watcherFactory(deletedWatcher);
        deletedProcessWatcher.EventArrived += new EventHandler<ManagementEventArgs>(CheckDeletedProcess);

        addedProcessWatcher.Start();
        deletedProcessWatcher.Start();
    }

    private void StopProcessWatchers()
    {
        if (addedProcessWatcher != null)
        {
            // A new delegate over the same method and instance compares equal, so this removes the
            // handler added in StartMonitoring.
            addedProcessWatcher.EventArrived -= new EventHandler<ManagementEventArgs>(CheckAddedProcess);
        }

        addedProcessWatcher?.Stop();
        addedProcessWatcher?.Dispose();
        // Setting both fields to null lets StartMonitoring pass its guard again.
        addedProcessWatcher = null;

        if (deletedProcessWatcher != null)
        {
            deletedProcessWatcher.EventArrived -= new EventHandler<ManagementEventArgs>(CheckDeletedProcess);
        }

        deletedProcessWatcher?.Stop();
        deletedProcessWatcher?.Dispose();
        deletedProcessWatcher = null;
    }

    public void Stop()
    {
        logger.LogInformation("Process monitoring Stop() method called.");
        // The raw watchers and the app list are kept, so StartMonitoring can resume with the same
        // filter.
        StopProcessWatchers();
        logger.LogInformation("Stopped the process start and stop watcher.");
    }

    public void StartApplications()
    {
        // Admin session gives OnAdmin, a non-admin user gives OnKiosk, and an empty username gives
        // System.
        bool isAdmin = userSessionHelper.IsActiveSessionAdmin(out int sessionId, out string username);
        logger.LogInformation("Current user '{Username}' admin role is {Admin}", username, isAdmin);
        if (isAdmin)
        {
            StartApplications(ApplicationStartMode.OnAdmin, sessionId);
        }
        else if (!string.IsNullOrEmpty(username))
        {
            StartApplications(ApplicationStartMode.OnKiosk, sessionId);
        }
        else // Nobody is logged in, so start on system mode
        {
            StartApplications(ApplicationStartMode.System, sessionId);
        }
    }

    private void StartApplications(ApplicationStartMode startMode, int sessionId)
    {
        logger.LogInformation("Starting {Mode} apps", startMode);
        using (startStopAppsSync.EnterScope())
        {
            // Apps flagged System start in every mode; HasFlag also matches apps carrying combined
            // flags.
            List<AppDetails> appsToStart = appsToMonitor.FindAll(x => x.StartMode.HasFlag(ApplicationStartMode.System) ||
                                                                        x.StartMode.HasFlag(startMode));
            logger.LogDebug("Starting {AppsToStart} apps on StartApplications", appsToStart.Count);
            appsToStart.ForEach(app => StartApplication(app, sessionId));
        }
    }

    public void StartApplication(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            logger.LogWarning("Unable to start application with empty filename.");
            return;
        }

        if (logger.IsEnabled(LogLevel.Information))
        {
            logger.LogInformation("Starting application {FileName}", fileName);
        }

        // Only the session id is used here; the admin result and username are discarded.
        userSessionHelper.IsActiveSessionAdmin(out int sessionId, out _);

        using (startStopAppsSync.EnterScope())
        {
            // Every entry with this name and a known location is started, so the same name listed
            // at two locations launches twice.
            appsToMonitor.FindAll(x => x.FileName != null && x.FileLocation != null && x.FileName.Equals(fileName, StringComparison.CurrentCultureIgnoreCase))
                      .ForEach(app => StartApplication(app, sessionId));
        }
    }

    private void StartApplication(AppDetails app, int sessionId)
    {
        if (app.FileLocation == null || app.FileName == null)
        {
            logger.LogDebug("Skipping app with null FileLocation or FileName");
            return;
        }
        string fullPath = Path.Combine(app.FileLocation, app.FileName);
        // A null Manufacturer is checked as an empty string; on failure the app is not launched
        // and its ProcessId is left unchanged.
        if (!signatureValidation.VerifyAuthenticodeSignature(fullPath, app.Manufacturer ?? string.Empty))
        {
            logger.LogWarning("Authenticode signature failure!");
            return;
        }

        logger.LogDebug("Starting app {FileName}", app.FileName);
        int result = appLauncher.Start(app, sessionId, false);
        // Results of -1 or lower are treated as failure and keep the earlier ProcessId.
        if (result > -1)
        {
            app.ProcessId = result;
        }
    }

    public void StopApplication(string fileName)
    {
        using (startStopAppsSync.EnterScope())
        {
            logger.LogDebug("Stopping {Filename} apps on StopApplication", fileName);
            // This comparison is case-sensitive, unlike the lookups in RemoveMonitoredApplication
            // and StartApplication.
            AppDetails? app = appsToMonitor.FirstOrDefault(x => x.FileName != null && x.FileName.Equals(fileName));
            if (app != null && !string.IsNullOrEmpty(app.FileName))
            {
                int processId = app.ProcessId > 0 ? app.ProcessId : appLauncher.GetProcessId(app.FileName);
                appLauncher.Terminate(processId);
            }
        }
    }

    public void StopApplications()
    {
        using (startStopAppsSync.EnterScope())
        {
            logger.LogDebug("Stopping {AppstomonitorCount} apps on StopApplications", appsToMonitor.Count);
            appsToMonitor.ForEach(n =>
            {
                // Passes the stored ProcessId as is, without the GetProcessId lookup that other
                // stop paths use.
                appLauncher.Terminate(n.ProcessId);
            });
        }
    }

    /// <summary>
    /// Called by the wrapped watcher's EventArrived; subscribers get a new AppDetails, not the
    /// stored entry.
    /// </summary>
    public void CheckAddedProcess(object? sender, ManagementEventArgs e)
    {
        AppDetails? app = IsMonitoredApp(e.ManagementBaseObject);
        if (app != null)
        {
            EvtAppStarted?.Invoke(app);
        }
    }

    public void CheckDeletedProcess(object? sender, ManagementEventArgs e)
    {
        AppDetails? app = IsMonitoredApp(e.ManagementBaseObject);
        if (app != null)
        {
            EvtAppStopped?.Invoke(app);
        }
    }

    /// <summary>
    /// Returns a copy carrying FileName and FileLocation from the matched entry plus the event's
    /// process and session ids; StartMode and Manufacturer are not copied.
    /// </summary>
    private AppDetails? IsMonitoredApp(IManagementBaseObject? process)
    {
        if (process is null)
        {
            return null;
        }

        var procName = process.GetPropertyValue("ProcessName");
        var procId = process.GetPropertyValue("ProcessId");
        // An unparsable or missing SessionId leaves sessionId at 0.
        int.TryParse(process.GetPropertyValue("SessionId"), out int sessionId);

        // The event name is the truncated one, so the test is reversed: stored
        // "ExampleApplication.exe" contains event name "ExampleApplica", and the first such entry
        // wins.
        var monitoredProcess = appsToMonitor.FirstOrDefault(x => procName != null && x.FileName != null && x.FileName.Contains(procName, StringComparison.CurrentCultureIgnoreCase));

        using (startStopAppsSync.EnterScope())
        {
            // If either of these properties are null/empty, this did not originate from us
            if (string.IsNullOrEmpty(procName) || string.IsNullOrEmpty(procId) || monitoredProcess == null)
            {
                return null;
            }

            var app = new AppDetails
            {
                FileName = monitoredProcess.FileName,
                FileLocation = monitoredProcess.FileLocation,
                ProcessId = int.Parse(procId),
                SessionId = sessionId
            };

            return app;
        }
    }
}
