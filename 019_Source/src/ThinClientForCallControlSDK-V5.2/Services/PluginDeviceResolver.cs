/*
 * Maps a plugin GUID to a device controller in two steps. The active-device store gives the device
 * selected for the plugin, and the connection service gives the controller for that device id.
 * Controller access through a plugin is refused when no device is selected or when the selected
 * device is not activated.
 */
using Microsoft.Extensions.Logging;
using CallControl.CallControlProvider;
using CallControl.Softphones;
using CallControl.Utilities;

namespace CallControl.Services
{
    /// <summary>
    /// Resolves the device controller associated with a plugin by combining the active device mapping
    /// with the device connection service. Centralizes the common lookup used across operations.
    /// </summary>
    public class PluginDeviceResolver : IPluginDeviceResolver
    {
        private readonly ActiveDevices.IActiveDeviceStore activeDeviceStore;
        private readonly IDeviceConnectionService deviceConnectionService;
        private readonly ILogger<PluginDeviceResolver> logger;

        public PluginDeviceResolver(
            ActiveDevices.IActiveDeviceStore activeDeviceStore,
            IDeviceConnectionService deviceConnectionService,
            Microsoft.Extensions.Logging.ILoggerFactory loggerFactory)
        {
            this.activeDeviceStore = activeDeviceStore;
            this.deviceConnectionService = deviceConnectionService;
            this.logger = loggerFactory.CreateLogger<PluginDeviceResolver>();
        }

        public Result<IDeviceCallController, string> GetControllerForPlugin(Guid pluginId)
        {
            var active = activeDeviceStore.GetActiveDevice(pluginId);
            if (active is null)
            {
                logger.LogWarning("GetControllerForPlugin() - no active device found for plugin {PluginName}.", PluginGuid.ToDisplayName(pluginId));
                return $"No active device found for plugin {pluginId}";
            }

            // A device that is selected but not activated is refused here, even if the connection
            // service has it connected.
            if (!active.Activated)
            {
                logger.LogInformation("GetControllerForPlugin() - device for plugin {PluginName} is not activated. Blocking controller access.", PluginGuid.ToDisplayName(pluginId));
                return $"Device for plugin {pluginId} is selected but not activated";
            }

            // The connection service can still return a failure if the device id is not in its
            // active set.
            return deviceConnectionService.GetController(active.DeviceId);
        }

        public string? GetDeviceIdForPlugin(Guid pluginId)
        {
            // Returns the id whether or not the device is activated, and null when the plugin has
            // no active device.
            return activeDeviceStore.GetActiveDevice(pluginId)?.DeviceId;
        }

        public Result<IDeviceCallController, string> GetControllerForDevice(string deviceId)
        {
            // Skips the plugin and activation checks; only the connection service's active-set
            // check applies.
            return deviceConnectionService.GetController(deviceId);
        }
    }
}
