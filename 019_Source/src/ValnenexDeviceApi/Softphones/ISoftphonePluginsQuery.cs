/*
 * Finds one loaded plugin by its Guid, or lists all loaded plugins as a read-only list.
 */
namespace CallControl.Softphones;

public interface ISoftphonePluginsQuery
{
    ISoftphonePlugin GetPlugin(Guid pluginGuid);
    IReadOnlyList<ISoftphonePlugin> GetPluginList();
}
