using CallControl.Softphones;
using Microsoft.Extensions.Logging;

namespace CallControl.Plugin.Jabber;

/// <summary>
/// Factory for creating instances of JabberPlugin.
/// This factory allows the plugin manager to dynamically create plugin instances
/// without compile-time references, following the plugin architecture pattern.
/// </summary>
public class JabberPluginFactory : ISoftphonePluginFactory
{
    private readonly ILoggerFactory loggerFactory;

    /// <summary>
    /// One logger factory is shared by every plugin this factory creates.
    /// </summary>
    public JabberPluginFactory(ILoggerFactory loggerFactory)
    {
        this.loggerFactory = loggerFactory;
    }

    /// <summary>
    /// Checks if this factory can create a plugin with the given GUID
    /// </summary>
    /// <param name="descriptor">Plugin descriptor</param>
    /// <returns>True if the factory can create a plugin with the specified GUID</returns>
    public bool CanCreate(SoftphoneDescriptor descriptor) => descriptor.PluginGuid == PluginGuid.JABBER;

    /// <summary>
    /// Creates an instance of the JabberPlugin.
    /// </summary>
    /// <param name="descriptor">Plugin descriptor</param>
    /// <returns>An ISoftphonePlugin instance representing the Jabber plugin</returns>
    /// <exception cref="InvalidOperationException">Thrown if plugin cannot be created</exception>
    public ISoftphonePlugin Create(SoftphoneDescriptor descriptor)
    {
        // Covers callers that skip CanCreate. A descriptor for another plugin throws instead of
        // yielding a JabberPlugin.
        if (!CanCreate(descriptor))
        {
            throw new InvalidOperationException($"Cannot create plugin {descriptor.PluginName} with guid {descriptor.PluginGuid}");
        }

        // The descriptor's guid, id and name are passed through unchanged.
        return new JabberPlugin(loggerFactory, descriptor.PluginGuid, descriptor.PluginId, descriptor.PluginName);
    }
}
