/*
 * Keeps one PluginState record per registered softphone plugin, seeded from the registry at
 * construction, and lets callers read and update its enabled, process-running and connected flags.
 * All reads and writes of the list go through statesLock, and records are replaced by `with`
 * copies rather than changed in place. Setting the enabled or connected flag raises StatusChanged,
 * while the process-running flag changes without any event.
 */
using Microsoft.Extensions.Logging;

namespace CallControl.Softphones;

public class SoftphonePluginsStateTracker : ISoftphonePluginsStateTracker
{
    private readonly ILogger<SoftphonePluginsStateTracker> logger;
    /// <summary>
    /// Searched linearly by Guid: every getter reads an unknown Guid as false, and every setter
    /// ignores it.
    /// </summary>
    private readonly List<PluginState> states = [];
    private readonly object statesLock = new();

    public event Action<SoftphonePluginStatusChangedEventArgs>? StatusChanged;

    public SoftphonePluginsStateTracker(
        ILogger<SoftphonePluginsStateTracker> logger,
        ISoftphonesRegistry softphonesRegistry)
    {
        this.logger = logger;

        // Every registered plugin starts enabled, with no process running and no connection.
        // Nothing in this class adds entries later, so plugins missing from the registry are never
        // tracked.
        foreach (SoftphoneDescriptor softphoneInRegistry in softphonesRegistry.GetSoftphonesDescriptors())
        {
            states.Add(new PluginState
            {
                Guid = softphoneInRegistry.PluginGuid,
                PluginId = softphoneInRegistry.PluginId,
                Name = softphoneInRegistry.PluginName,
                IsEnabled = true,
                IsSoftphoneProcessRunning = false,
                IsConnectedToSoftphoneProcess = false
            });
        }
    }

    public ICollection<PluginState> GetAllStates()
    {
        lock (statesLock)
        {
            // Returns a new list so callers can enumerate it without holding statesLock.
            return states.ToList();
        }
    }

    public bool IsEnabled(Guid pluginGuid)
    {
        lock (statesLock)
        {
            PluginState? state = states.FirstOrDefault(p => p.Guid == pluginGuid);
            return state?.IsEnabled ?? false;
        }
    }

    public bool IsProcessRunning(Guid pluginGuid)
    {
        lock (statesLock)
        {
            PluginState? state = states.FirstOrDefault(p => p.Guid == pluginGuid);
            return state?.IsSoftphoneProcessRunning ?? false;
        }
    }

    public bool IsConnected(Guid pluginGuid)
    {
        lock (statesLock)
        {
            PluginState? state = states.FirstOrDefault(p => p.Guid == pluginGuid);
            return state?.IsConnectedToSoftphoneProcess ?? false;
        }
    }

    public void SetEnabled(Guid pluginGuid, bool isEnabled)
    {
        bool isConnected = false;

        lock (statesLock)
        {
            int index = states.FindIndex(p => p.Guid == pluginGuid);
            if (index == -1)
            {
                // plugin not registered in tracker, nothing to do
                return;
            }

            // The other flag is read inside the lock, so the event gets the pair as it stood right
            // after this change.
            states[index] = states[index] with { IsEnabled = isEnabled };
            isConnected = states[index].IsConnectedToSoftphoneProcess;
        }

        // Raised outside the lock, so subscribers run without holding statesLock. It fires even
        // when the flag did not change. For example, SetEnabled(g, false) on an entry whose
        // IsConnectedToSoftphoneProcess is true raises (g, true, false).
        RaiseStatusChanged(pluginGuid, isConnected, isEnabled);
    }

    public void SetProcessRunning(Guid pluginGuid, bool isProcessRunning)
    {
        lock (statesLock)
        {
            int index = states.FindIndex(p => p.Guid == pluginGuid);
            if (index == -1)
            {
                // plugin not registered in tracker, nothing to do
                return;
            }

            // No StatusChanged event is raised for this flag.
            states[index] = states[index] with { IsSoftphoneProcessRunning = isProcessRunning };
        }
    }

    public void SetConnected(Guid pluginGuid, bool isConnected)
    {
        bool isEnabled = false;

        lock (statesLock)
        {
            int index = states.FindIndex(p => p.Guid == pluginGuid);
            if (index == -1)
            {
                // plugin not registered in tracker, nothing to do
                return;
            }

            states[index] = states[index] with { IsConnectedToSoftphoneProcess = isConnected };
            // Mirrors SetEnabled: SetConnected(g, true) on an enabled entry raises (g, true, true)
            // after the lock is released.
            isEnabled = states[index].IsEnabled;
        }

        RaiseStatusChanged(pluginGuid, isConnected, isEnabled);
    }

    /// <summary>
    /// Removes all plugin entries from the tracker.
    /// </summary>
    public void Clear()
    {
        lock (statesLock)
        {
            // After this, every getter returns false and every setter does nothing, since nothing
            // here re-adds entries.
            states.Clear();
        }
    }

    private void RaiseStatusChanged(Guid pluginGuid, bool isConnected, bool isEnabled)
    {
        logger.LogInformation(
            "Plugin {PluginName} status changed - connected: {IsConnected}, enabled: {IsEnabled}",
            PluginGuid.ToDisplayName(pluginGuid),
            isConnected,
            isEnabled);
        
        StatusChanged?.Invoke(new SoftphonePluginStatusChangedEventArgs(pluginGuid, isConnected, isEnabled));
    }
}
