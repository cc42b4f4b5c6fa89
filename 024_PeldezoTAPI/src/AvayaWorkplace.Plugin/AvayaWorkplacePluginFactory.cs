/*
 * Creates Avaya Workplace plugins only for descriptors whose PluginGuid equals
 * PluginGuid.AVAYA_WORKPLACE, passing the shared logger and IPC factories on so each plugin builds
 * its own pipe client.
 */
using CallControl.Softphones;
using Microsoft.Extensions.Logging;

namespace CallControl.Plugin.AvayaWorkplace
{
    public class AvayaWorkplacePluginFactory(ILoggerFactory loggerFactory, IAvayaIpcFactory avayaIpcFactory) : ISoftphonePluginFactory
    {
        private readonly ILoggerFactory loggerFactory = loggerFactory;
        private readonly IAvayaIpcFactory avayaIpcFactory = avayaIpcFactory;

        public bool CanCreate(SoftphoneDescriptor descriptor)
            => descriptor.PluginGuid == PluginGuid.AVAYA_WORKPLACE;

        public ISoftphonePlugin Create(SoftphoneDescriptor descriptor)
        {
            // Rechecks CanCreate, so a mismatched descriptor throws InvalidOperationException
            // instead of producing a plugin.
            if (!CanCreate(descriptor))
            {
                throw new InvalidOperationException($"Cannot create plugin {descriptor.PluginName} with guid {descriptor.PluginGuid}");
            }

            return new AvayaWorkplacePlugin(loggerFactory, descriptor.PluginGuid, descriptor.PluginId, descriptor.PluginName, avayaIpcFactory);
        }
    }
}
