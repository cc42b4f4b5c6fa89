/*
 * Starts and stops plugin management, enables or disables plugins by Guid with a bool result, and
 * announces when plugins load and unload.
 */
namespace CallControl.Softphones;

public interface ISoftphonePluginManager : IDisposable
{
    void Start();

    void Stop();
    event Action<ISoftphonePlugin> PluginLoaded;
    event Action<ISoftphonePlugin> PluginUnloading;

    bool EnablePlugin(Guid pluginGuid);
    bool DisablePlugin(Guid pluginGuid);
}
