/*
 * Tracks which softphone process types are running and raises an event when a type starts or
 * stops. It combines a one-time scan of current process names with start and stop notifications
 * from the event watcher, which is told to watch only the process names listed in the registry's
 * descriptors. Each process name is mapped to its descriptor's process type. A lock-guarded set of
 * types means Started fires only when a type goes from absent to present, and Stopped fires only
 * once none of that type's process names is still running. The constructor subscribes and starts
 * the watcher before scanning. Dispose unsubscribes and stops it once.
 */
using CallControl.Softphones;
using CallControl.Utilities;
using Microsoft.Extensions.Logging;

namespace CallControl.PluginLoader;

public sealed class SoftphoneProcessWatcher : ISoftphoneProcessWatcher, IDisposable
{
    public event Action<SoftphoneProcessType>? SoftphoneProcessStarted;
    public event Action<SoftphoneProcessType>? SoftphoneProcessStopped;

    private readonly ILogger<SoftphoneProcessWatcher> logger;
    private readonly ISoftphonesRegistry softphonesRegistry;
    private readonly IProcessProvider processProvider;
    private readonly IProcessEventWatcher processEventWatcher;
    /// <summary>
    /// Holds the process types currently considered running; it is read and written only under
    /// softphonesLock.
    /// </summary>
    private HashSet<SoftphoneProcessType> runningSoftphones = [];
    private readonly object softphonesLock = new();
    /// <summary>
    /// Stays 0 until the first Dispose call sets it to 1.
    /// </summary>
    private int disposed;

    public SoftphoneProcessWatcher(
        ILoggerFactory loggerFactory,
        IProcessProvider processProvider,
        IProcessEventWatcher processEventWatcher,
        ISoftphonesRegistry softphonesRegistry)
    {
        logger = loggerFactory.CreateLogger<SoftphoneProcessWatcher>();
        this.processProvider = processProvider;
        this.processEventWatcher = processEventWatcher;
        this.softphonesRegistry = softphonesRegistry;

        // Names that differ only by case are collapsed, so the watcher receives each process name
        // once.
        HashSet<string> allSoftphonesProcesses = new(StringComparer.OrdinalIgnoreCase);
        foreach (SoftphoneDescriptor descriptor in softphonesRegistry.GetSoftphonesDescriptors())
        {
            foreach (string processName in descriptor.ProcessNames)
                allSoftphonesProcesses.Add(processName);
        }
        
        processEventWatcher.ProcessStarted += OnProcessStartedEvent;
        processEventWatcher.ProcessStopped += OnProcessStoppedEvent;
        processEventWatcher.Start(allSoftphonesProcesses);
        // The scan runs after the watcher has started, so a process found both by the scan and by
        // an event is still reported only once.
        InitializeRunningSoftphones();
    }

    private void InitializeRunningSoftphones()
    {
        try
        {
            // Feeds every running process name through the start handler, which ignores names that
            // have no descriptor. A failure is logged rather than thrown, so construction still
            // completes.
            IEnumerable<string> runningProcesses = processProvider.GetProcessesNames();
            foreach (string processName in runningProcesses)
                OnProcessStartedEvent(processName);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error initializing running softphones at startup");
        }
    }

    private void OnProcessStartedEvent(string processName)
    {
        Result<SoftphoneDescriptor, string> descriptorResult = softphonesRegistry.FindSoftphoneDescriptor(processName);
        if (descriptorResult.IsFailure)
            return;

        SoftphoneProcessType processType = descriptorResult.Value.ProcessType;

        bool isNewProcess = false;
        // The check and the add happen together under the lock, so concurrent start events for one
        // type yield a single notification. The event itself is raised after the lock is released.
        lock (softphonesLock)
        {
            if (!runningSoftphones.Contains(processType))
            {
                runningSoftphones.Add(processType);
                isNewProcess = true;
            }
        }

        if (isNewProcess)
        {
            logger.LogInformation("Softphone process started: {ProcessType} ({ProcessName})", processType, processName);
            SoftphoneProcessStarted?.Invoke(processType);
        }
    }

    private void OnProcessStoppedEvent(string processName)
    {
        Result<SoftphoneDescriptor, string> descriptorResult = softphonesRegistry.FindSoftphoneDescriptor(processName);
        if (descriptorResult.IsFailure)
            return;

        SoftphoneProcessType processType = descriptorResult.Value.ProcessType;

        bool shouldRefresh = false;
        lock (softphonesLock)
        {
            // A stop event for a type that is not marked running is ignored.
            if (runningSoftphones.Contains(processType))
            {
                // Check if any other process of this type is still running
                bool anyInstanceRunning = IsAnySoftphoneProcessRunning(processType);
                // For example, if a type lists two process names and only one of them exits while
                // the other remains, the type stays in the set and no Stopped event is raised.
                if (!anyInstanceRunning)
                {
                    runningSoftphones.Remove(processType);
                    shouldRefresh = true;
                }
            }
        }

        if (shouldRefresh)
        {
            logger.LogInformation("Softphone process stopped: {ProcessType} ({ProcessName})", processType, processName);
            SoftphoneProcessStopped?.Invoke(processType);
        }
    }

    private bool IsAnySoftphoneProcessRunning(SoftphoneProcessType processType)
    {
        // The process list is queried fresh on each call. An unknown type or any exception returns
        // false, so the caller then treats the type as stopped.
        try
        {
            IEnumerable<string> runningProcessNames = processProvider.GetProcessesNames();
            Result<SoftphoneDescriptor, string> descriptorResult = softphonesRegistry.FindSoftphoneDescriptor(processType);
            if (descriptorResult.IsFailure)
                return false;

            return descriptorResult.Value.ProcessNames.Any(name => runningProcessNames.Contains(name));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error checking if softphone process is running");
            return false;
        }
    }

    public IEnumerable<SoftphoneProcessType> GetRunningSoftphones()
    {
        lock (softphonesLock)
        {
            // Returns a copy, so callers can enumerate it without holding the lock while the set
            // keeps changing.
            return runningSoftphones.ToList();
        }
    }

    public void Dispose()
    {
        // Only the first call proceeds, even when calls come from several threads at once.
        if (Interlocked.Exchange(ref disposed, 1) == 1)
            return;

        processEventWatcher.ProcessStarted -= OnProcessStartedEvent;
        processEventWatcher.ProcessStopped -= OnProcessStoppedEvent;
        processEventWatcher.Stop();
        GC.SuppressFinalize(this);
    }
}
