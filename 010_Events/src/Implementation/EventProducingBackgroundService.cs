using Microsoft.Extensions.Logging;

namespace LensControlService.Events;

/// <summary>
/// Base of the components that only publish (operating-system watchers): the same life cycle as
/// <see cref="EventHandlingBackgroundService"/>, with a subscription that registers no handlers.
/// </summary>
public abstract class EventProducingBackgroundService : EventHandlingBackgroundService
{
    protected EventProducingBackgroundService(ILogger logger, string serviceType, IBus eventBus, TimeSpan? shutdownTimeout = null)
        : base(logger, serviceType, eventBus, shutdownTimeout)
    {
    }
}
