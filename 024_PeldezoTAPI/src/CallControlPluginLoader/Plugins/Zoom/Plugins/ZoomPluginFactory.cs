/*
 * Builds a ZoomPlugin only for a descriptor whose PluginGuid equals PluginGuid.ZOOM. Each new
 * plugin gets this factory's logger factory, the descriptor's GUID, id and name, and the one
 * shared IZoomSdkDll instance.
 */
using CallControl.Softphones;
using Microsoft.Extensions.Logging;

namespace CallControl.Plugin.Zoom;

/// <summary>
/// Creates the Zoom plugin, which follows Zoom's calls through the Zoom SDK library.
/// </summary>
public class ZoomPluginFactory(ILoggerFactory loggerFactory, IZoomSdkDll zoomSdkDll) : ISoftphonePluginFactory
{
    public bool CanCreate(SoftphoneDescriptor descriptor)
    {
        return descriptor.PluginGuid == PluginGuid.ZOOM;
    }

    public ISoftphonePlugin Create(SoftphoneDescriptor descriptor)
    {
        // Create repeats the CanCreate check, so a mismatched descriptor throws instead of
        // yielding a plugin.
        if (!CanCreate(descriptor))
        {
            throw new InvalidOperationException($"Cannot create plugin {descriptor.PluginName} with guid {descriptor.PluginGuid}");
        }

        return new ZoomPlugin(loggerFactory, descriptor.PluginGuid, descriptor.PluginId, descriptor.PluginName, zoomSdkDll);
    }
}
