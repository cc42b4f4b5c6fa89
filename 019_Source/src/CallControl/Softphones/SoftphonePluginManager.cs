/*
 * Loads a softphone's plugin when its process is running and the plugin is enabled, and unloads it
 * when the process stops or the plugin is disabled. The state tracker keeps per-GUID enabled,
 * process-running and connected flags, and each of its status changes is republished on the event
 * bus as PluginStatusChanged. The pluginLifecycle lock serializes enable, disable and process
 * start/stop handling, while pluginListLock guards the list of loaded plugins that queries read as
 * copies. Start hooks the process watcher and loads plugins for softphones already running, Stop
 * unhooks it and unloads everything, and Dispose also clears the tracker.
 */
using CallControl.Events;
using CallControl.Utilities;
using LensControlService.Events;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CallControl.Softphones;

public class SoftphonePluginManager : ISoftphonePluginManager, IDisposable, ISoftphonePluginsQuery
{
    /// <summary>
    /// 0/1 flags flipped with Interlocked.Exchange, so the body of Start, Stop and Dispose each
    /// runs at most once per instance.
    /// </summary>
    private int disposed;
    private int stopped;
    private int started;
    private readonly ISoftphonePluginLoader pluginLoader;
    private readonly ILogger<SoftphonePluginManager> logger;
    private readonly ISubscription subscription;
    private readonly ISoftphoneProcessWatcher softphoneProcessWatcher;
    private readonly ISoftphonesRegistry softphonesRegistry;
    private readonly ISoftphonePluginsStateTracker pluginStateTracker;
    /// <summary>
    /// Holds plugins returned by the loader, from just before Initialize until unload; always
    /// accessed under pluginListLock.
    /// </summary>
    private readonly List<ISoftphonePlugin> pluginList = [];
    private readonly object pluginListLock = new();
    /// <summary>
    /// Taken outside pluginListLock, since LoadPlugin and UnloadPlugin add and remove list entries
    /// while it is held.
    /// </summary>
    private readonly object pluginLifecycle = new();

    /// <summary>
    /// Raised before Initialize, so a handler can see a plugin that then fails to initialize and is
    /// immediately followed by PluginUnloading.
    /// </summary>
    public event Action<ISoftphonePlugin>? PluginLoaded;
    public event Action<ISoftphonePlugin>? PluginUnloading;

    public SoftphonePluginManager(
        IBus eventBus,
        ILogger<SoftphonePluginManager> logger,
        ISoftphonePluginLoader pluginLoader,
        ISoftphonePluginsStateTracker pluginStateTracker,
        ISoftphoneProcessWatcher softphoneProcessWatcher,
        ISoftphonesRegistry softphonesRegistry)
    {
        this.logger = logger;
        this.pluginLoader = pluginLoader;
        this.pluginStateTracker = pluginStateTracker;
        this.softphoneProcessWatcher = softphoneProcessWatcher;
        this.softphonesRegistry = softphonesRegistry;
        // Used only to publish PluginStatusChanged messages; disposed in Dispose.
        this.subscription = eventBus.Subscribe("SoftphonePluginManager");
        // Hooked in the constructor, so status changes are forwarded even before Start; unhooked
        // in Dispose.
        this.pluginStateTracker.StatusChanged += OnPluginStatusChanged;
    }

    public void Start()
    {
        if (Interlocked.Exchange(ref started, 1) == 1)
            return;

        // Hooked before the background scan, so a process starting during the scan is not missed;
        // a softphone reported by both paths goes through LoadPlugin twice, and the second call
        // returns false once IsConnected is true.
        softphoneProcessWatcher.SoftphoneProcessStarted += OnSoftphoneProcessStarted;
        softphoneProcessWatcher.SoftphoneProcessStopped += OnSoftphoneProcessStopped;

        // Handles softphones that are already running at startup
        Task.Run(LoadSoftphonesPluginsForRunningSoftphones);
    }

    public void Stop()
    {
        if (Interlocked.Exchange(ref stopped, 1) == 1)
            return;

        softphoneProcessWatcher.SoftphoneProcessStarted -= OnSoftphoneProcessStarted;
        softphoneProcessWatcher.SoftphoneProcessStopped -= OnSoftphoneProcessStopped;
        // Plugins are disposed here without clearing their tracker flags.
        UnloadAllPlugins();
    }

    public bool EnablePlugin(Guid pluginGuid)
    {
        lock (pluginLifecycle)
        {
            // Returns false if the plugin is already enabled or has no descriptor. Otherwise it
            // stays enabled even when LoadPlugin fails. For example, enabling while the softphone
            // is closed returns false, and the plugin loads later on the process-start event.
            var isEnabled = pluginStateTracker.IsEnabled(pluginGuid);
            if (isEnabled)
            {
                logger.LogWarning("Plugin {PluginName} is already enabled", PluginGuid.ToDisplayName(pluginGuid));
                return false;
            }

            var descriptorResult = softphonesRegistry.FindSoftphoneDescriptor(pluginGuid);
            if (descriptorResult.IsFailure)
            {
                logger.LogError("Failed to find plugin configuration for plugin {PluginName}", PluginGuid.ToDisplayName(pluginGuid));
                return false;
            }

            pluginStateTracker.SetEnabled(pluginGuid, true);
            return LoadPlugin(descriptorResult.Value);
        }
    }

    public bool DisablePlugin(Guid pluginGuid)
    {
        lock (pluginLifecycle)
        {
            // The enabled flag is cleared before unloading, so the result is false whenever no
            // plugin was loaded (e.g. process not running), yet the plugin still ends up disabled.
            var isEnabled = pluginStateTracker.IsEnabled(pluginGuid);
            if (!isEnabled)
            {
                logger.LogWarning("Plugin {PluginName} is already disabled", PluginGuid.ToDisplayName(pluginGuid));
                return false;
            }

            var descriptorResult = softphonesRegistry.FindSoftphoneDescriptor(pluginGuid);
            if (descriptorResult.IsFailure)
            {
                logger.LogError("Failed to find plugin configuration for plugin {PluginName}", PluginGuid.ToDisplayName(pluginGuid));
                return false;
            }

            pluginStateTracker.SetEnabled(pluginGuid, false);
            return UnloadPlugin(descriptorResult.Value);
        }
    }

    public ISoftphonePlugin? GetPlugin(Guid pluginGuid)
    {
        // Searches a snapshot by GUID and returns null when that plugin is not currently loaded.
        return GetPluginList().FirstOrDefault(item => item.PluginGuid == pluginGuid);
    }

    public IReadOnlyList<ISoftphonePlugin> GetPluginList()
    {
        var list = new List<ISoftphonePlugin>();
        try
        {
            lock (this.pluginListLock)
            {
                // Copies under the lock so callers iterate without holding it; on an exception the
                // empty list is returned.
                list = this.pluginList.ToList();
            }
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "GetPluginList() Failed to obtain plugins");
        }
        return list;
    }

    private void AddPlugin(ISoftphonePlugin plugin)
    {
        try
        {
            lock (this.pluginListLock)
            {
                this.pluginList.Add(plugin);
            }
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "AddPlugin() Failed to add plugin {PluginName}", plugin.PluginName);
        }
    }

    private void RemovePlugin(ISoftphonePlugin plugin)
    {
        try
        {
            lock (this.pluginListLock)
            {
                this.pluginList.Remove(plugin);
            }
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "RemovePlugin() Failed to remove plugin {PluginName}", plugin.PluginName);
        }
    }

    private ISoftphonePlugin? FindPlugin(SoftphoneDescriptor descriptor)
    {
        try
        {
            // Matches on PluginId plus a case-insensitive PluginName, not on GUID, and returns the
            // first match or null.
            return GetPluginList()
                .FirstOrDefault(p => p.PluginId == descriptor.PluginId
                && string.Equals(p.PluginName, descriptor.PluginName,
                    StringComparison.OrdinalIgnoreCase));

        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "FindPlugin() Failed to find plugin {PluginName}", descriptor.PluginName);
        }
        return null;
    }

    /// <summary>
    /// Also called for each running softphone by the startup scan. Process types without a
    /// descriptor are ignored, and exceptions are logged rather than thrown back to the caller.
    /// </summary>
    internal void OnSoftphoneProcessStarted(SoftphoneProcessType sofphoneProcessType)
    {
        lock (pluginLifecycle)
        {
            try
            {
                logger.LogInformation("SoftphoneProcessStarted {SoftphoneProcessType}", sofphoneProcessType);

                var descriptorResult = softphonesRegistry.FindSoftphoneDescriptor(sofphoneProcessType);
                if (descriptorResult.IsFailure)
                    return;

                var descriptor = descriptorResult.Value;

                // Must precede LoadPlugin, which refuses to load unless the process is marked
                // running.
                this.pluginStateTracker.SetProcessRunning(descriptor.PluginGuid, true);
                LoadPlugin(descriptor);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Exception during loading plugin of type {SoftphoneProcessType}", sofphoneProcessType);
            }
        }
    }

    internal void OnSoftphoneProcessStopped(SoftphoneProcessType sofphoneProcessType)
    {
        lock (pluginLifecycle)
        {
            try
            {
                logger.LogInformation("SoftphoneProcessStopped {SoftphoneProcessType}", sofphoneProcessType);

                var descriptorResult = softphonesRegistry.FindSoftphoneDescriptor(sofphoneProcessType);
                if (descriptorResult.IsFailure)
                    return;
                var descriptor = descriptorResult.Value;
                // Cleared even when UnloadPlugin finds nothing, so a later start event can load
                // the plugin again.
                this.pluginStateTracker.SetProcessRunning(descriptor.PluginGuid, false);
                UnloadPlugin(descriptor);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Exception during unloading plugin of type {SoftphoneProcessType}", sofphoneProcessType);
            }
        }
    }

    private bool LoadPlugin(SoftphoneDescriptor descriptor)
    {
        // Guards run in order: enabled, process running, not already connected; any failure
        // returns false without calling the loader.
        if (!pluginStateTracker.IsEnabled(descriptor.PluginGuid))
        {
            logger.LogWarning("Plugin {PluginName} cannot be loaded since it is not enabled", descriptor.PluginName);
            return false;

        }
        if (!pluginStateTracker.IsProcessRunning(descriptor.PluginGuid))
        {
            logger.LogWarning("Plugin {PluginName} cannot be loaded since softphone process is not running", descriptor.PluginName);
            return false;

        }
        if (pluginStateTracker.IsConnected(descriptor.PluginGuid))
        {
            logger.LogDebug("Plugin {PluginName} is already loaded", descriptor.PluginName);
            return false;

        }

        pluginStateTracker.SetConnected(descriptor.PluginGuid, false);

        // A null result means the load failed; nothing has been added to the list yet.
        var plugin = pluginLoader.LoadPlugin(descriptor);

        if (plugin == null)
        {
            logger.LogError("Plugin {PluginName} failed to load", descriptor.PluginName);
            return false;
        }

        // Added before Initialize so PluginLoaded handlers and GetPlugin can already reach it.
        AddPlugin(plugin);

        PluginLoaded?.Invoke(plugin);

        // On failure the add is rolled back in reverse: PluginUnloading, removal from the list,
        // Dispose; the connected flag stays false.
        if (!plugin.Initialize())
        {
            logger.LogError("Plugin {PluginName} failed to initialize", descriptor.PluginName);
            PluginUnloading?.Invoke(plugin);
            RemovePlugin(plugin);
            plugin.Dispose();
            return false;
        }

        // Set only after successful initialization; this is what makes later LoadPlugin calls for
        // the same GUID return false.
        pluginStateTracker.SetConnected(descriptor.PluginGuid, true);

        logger.LogInformation("Plugin {PluginName} successfully loaded", descriptor.PluginName);
        return true;
    }

    private bool UnloadPlugin(SoftphoneDescriptor descriptor)
    {
        // Returns false when no loaded plugin matches, e.g. when disabling a plugin whose process
        // is not running.
        var plugin = FindPlugin(descriptor);
        if (plugin == null)
        {
            logger.LogError("Plugin {PluginName} failed to unload", descriptor.PluginName);
            return false;
        }

        // PluginUnloading and ResetActiveDevice run while the plugin is still in the list and
        // undisposed; Dispose comes last, after removal and clearing the connected flag.
        PluginUnloading?.Invoke(plugin);
        plugin.ResetActiveDevice();

        RemovePlugin(plugin);

        pluginStateTracker.SetConnected(descriptor.PluginGuid, false);

        plugin.Dispose();
        return true;
    }

    /// <summary>
    /// Forwards the tracker's enabled and connected flags to the bus; exceptions are logged so they
    /// do not propagate into the tracker's event raise.
    /// </summary>
    private void OnPluginStatusChanged(SoftphonePluginStatusChangedEventArgs args)
    {
        try
        {
            logger.LogInformation("OnPluginStatusChanged pluginId: {PluginName}", PluginGuid.ToDisplayName(args.PluginGuid));
            subscription.Publish(new PluginStatusChanged { PluginId = args.PluginGuid, IsConnected = args.IsConnected, IsEnabled = args.IsEnabled });
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "OnPluginStatusChanged() exception");
        }
    }

    /// <summary>
    /// Runs on the thread pool from Start and treats each running softphone as if its process had
    /// just started.
    /// </summary>
    private void LoadSoftphonesPluginsForRunningSoftphones()
    {
        try
        {
            var runningSoftphones = softphoneProcessWatcher.GetRunningSoftphones();
            foreach (var softphoneProcess in runningSoftphones)
            {
                OnSoftphoneProcessStarted(softphoneProcess);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error handling already running softphones at startup");
        }
    }

    /// <summary>
    /// The status handler is unhooked and the subscription disposed before Stop and Clear, so state
    /// changes made while shutting down are not published.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref this.disposed, 1) == 1)
            return;

        pluginStateTracker.StatusChanged -= OnPluginStatusChanged;
        subscription.Dispose();
        Stop();
        pluginStateTracker.Clear();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Holds only pluginListLock, not pluginLifecycle. Unlike UnloadPlugin, it neither calls
    /// ResetActiveDevice nor changes tracker flags; it raises PluginUnloading and disposes each
    /// plugin from a copy, then empties the list.
    /// </summary>
    private void UnloadAllPlugins()
    {
        lock (this.pluginListLock)
        {
            foreach (var plugin in pluginList.ToList())
            {
                PluginUnloading?.Invoke(plugin);
                plugin.Dispose();
            }
            pluginList.Clear();
        }
    }
}
