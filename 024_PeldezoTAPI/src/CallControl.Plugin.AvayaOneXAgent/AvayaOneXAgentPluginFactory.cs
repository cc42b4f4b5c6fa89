using CallControl.Softphones;
using Microsoft.Extensions.Logging;

namespace CallControl.Plugin.AvayaOneXAgent;

/// <summary>
/// Implements a softphone plugin factory for creating instances of the Avaya One-X Agent plugin.
/// </summary>
/// <remarks>Use this factory to instantiate Avaya One-X Agent softphone plugins in environments where dynamic
/// loading or dependency injection is required. The factory ensures that only supported plugin descriptors are
/// accepted, and supplies the necessary logging context for plugin creation. Thread safety is dependent on the
/// underlying ILoggerFactory implementation.</remarks>
/// <param name="loggerFactory">The logger factory used to create logger instances for plugin instantiation and diagnostic output.</param>
/// <param name="logsDirectory">The directory where the proxy process should store its diagnostic logs.</param>
public class AvayaOneXAgentPluginFactory(ILoggerFactory loggerFactory, string logsDirectory) : ISoftphonePluginFactory
{
    /// <summary>
    /// Determines whether the current plugin supports the specified softphone descriptor.
    /// </summary>
    /// <param name="descriptor">The descriptor of the softphone to evaluate for compatibility with this plugin.</param>
    /// <returns>
    /// <see langword="true"/> if the plugin supports the specified softphone descriptor; otherwise, <see langword="false"/>.
    /// </returns>
    public bool CanCreate(SoftphoneDescriptor descriptor)
    {
        // Matching uses the plugin GUID alone. Name and id are not checked, so any descriptor
        // carrying this GUID is accepted.
        return descriptor.PluginGuid == PluginGuid.AVAYA_ONE_X_AGENT;
    }

    /// <summary>
    /// Creates a new softphone plugin instance based on the specified descriptor.
    /// </summary>
    /// <param name="descriptor">A descriptor object that specifies the type and configuration of the softphone plugin to create. Must be
    /// supported by the factory.</param>
    /// <returns>An ISoftphonePlugin instance that implements the requested softphone plugin type.</returns>
    /// <exception cref="InvalidOperationException">Thrown if the specified descriptor does not support the current plugin GUID.</exception>
    public ISoftphonePlugin Create(SoftphoneDescriptor descriptor)
    {
        // Create checks again rather than relying on callers to have called CanCreate. A mismatch
        // throws and never returns null.
        if (!CanCreate(descriptor))
        {
            throw new InvalidOperationException($"Cannot create plugin {descriptor.PluginName} with guid {descriptor.PluginGuid}");
        }

        // Each call builds a new plugin. Through the public constructor each plugin owns a new
        // ProxyProcessManager, so two plugins from one factory would each launch their own proxy
        // on Initialize.
        return new AvayaOneXAgentPlugin(loggerFactory, descriptor.PluginGuid, descriptor.PluginId, descriptor.PluginName, logsDirectory);
    }
}
