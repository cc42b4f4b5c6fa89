/*
 * Returns a plugin from the first injected factory, in enumeration order, whose CanCreate accepts
 * the descriptor, or null when no factory accepts it.
 */
using CallControl.Softphones;

namespace CallControl.PluginLoader;

public class SoftphonePluginLoader : ISoftphonePluginLoader
{
    private readonly IEnumerable<ISoftphonePluginFactory> pluginFactories;
    public SoftphonePluginLoader(IEnumerable<ISoftphonePluginFactory> pluginFactories)
    {
        this.pluginFactories = pluginFactories;
    }

    public ISoftphonePlugin? LoadPlugin(SoftphoneDescriptor descriptor) => pluginFactories.FirstOrDefault(f => f.CanCreate(descriptor))?.Create(descriptor);
}
