/*
 * Forwards a plugin's connected and enabled flags to the LCS client as a softphone status message,
 * logging the change first. Sending is skipped with a warning while the LCS client reports it is
 * not connected. Any exception is logged instead of reaching the caller.
 */
using CallControl.Services.LcsConnection;
using CallControl.Events;
using CallControl.Softphones;
using LensControlService.LensServiceApi.Messages;
using Microsoft.Extensions.Logging;

namespace CallControl.Services.PluginStatusNotifier;

public class PluginStatusNotifier(ILogger<PluginStatusNotifier> logger, ILcsClientService lcsClientService) : IPluginStatusNotifier
{
    public void NotifyStatusChanged(PluginStatusChanged pluginStatus)
    {
        try
        {
            var pluginId = pluginStatus.PluginId;
            var connected = pluginStatus.IsConnected;
            var enabled = pluginStatus.IsEnabled;
            logger.LogInformation("NotifyStatusChanged: PluginId: {PluginName}, IsConnected: {IsConnected}, IsEnabled: {IsEnabled}",
                PluginGuid.ToDisplayName(pluginId),
                connected,
                enabled);

            // Nothing is queued here: a status raised while disconnected is dropped, and the LCS
            // side only learns the plugin state from a later call.
            if (!lcsClientService.IsConnected)
            {
                logger.LogWarning(
                    "NotifyStatusChanged() skipped for plugin {PluginName} — LCS client is not connected yet",
                    PluginGuid.ToDisplayName(pluginId));
                return;
            }

            var status = new SoftphoneStatus()
            {
                Id = pluginId.ToString(),
                Enabled = enabled,
                Connected = connected
            };

            lcsClientService.SendSoftphoneStatus(status);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "NotifyStatusChanged() failed for plugin {PluginName}", PluginGuid.ToDisplayName(pluginStatus.PluginId));
        }
    }
}
