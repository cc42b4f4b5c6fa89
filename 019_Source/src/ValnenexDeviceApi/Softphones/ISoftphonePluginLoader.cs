using CallControl.Utilities;

namespace CallControl.Softphones;

/// <summary>
/// Defines the basic contract for a plugin loader.
/// </summary>
public interface ISoftphonePluginLoader
{
    /// <summary>
    /// The returned plugin is IDisposable, so whoever keeps it must dispose it.
    /// </summary>
    ISoftphonePlugin LoadPlugin(SoftphoneDescriptor descriptor);
}
