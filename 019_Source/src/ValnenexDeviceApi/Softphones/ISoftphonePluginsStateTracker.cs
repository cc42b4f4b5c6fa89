/*
 * Tracks three bool flags for each plugin Guid: enabled, process running and connected. Each flag
 * can be read and set, and all states can be listed or cleared. StatusChanged reports changes
 * through an event-args object.
 */
namespace CallControl.Softphones;

public interface ISoftphonePluginsStateTracker
{
    ICollection<PluginState> GetAllStates();

    bool IsEnabled(Guid pluginGuid);

    bool IsProcessRunning(Guid pluginGuid);

    bool IsConnected(Guid pluginGuid);

    void SetEnabled(Guid pluginGuid, bool isEnabled);

    void SetProcessRunning(Guid pluginGuid, bool isProcessRunning);

    void SetConnected(Guid pluginGuid, bool isConnected);

    void Clear();

    event Action<SoftphonePluginStatusChangedEventArgs> StatusChanged;
}
