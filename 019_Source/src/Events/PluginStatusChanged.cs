/*
 * Event payload carrying a plugin's connected and enabled flags, keyed by plugin GUID.
 */
using LensControlService.Events;

namespace CallControl.Events;

public class PluginStatusChanged : IEvent
{
    public Guid PluginId { get; init; } = Guid.Empty;
    public bool IsConnected { get; init; }
    public bool IsEnabled { get; init; }
}
