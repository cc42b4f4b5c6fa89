/*
 * Declares one call that reports a PluginStatusChanged value.
 */
using CallControl.Events;

namespace CallControl.Services.PluginStatusNotifier
{
    public interface IPluginStatusNotifier
    {
        void NotifyStatusChanged(PluginStatusChanged pluginStatus);
    }
}
