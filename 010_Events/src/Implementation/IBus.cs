namespace LensControlService.Events;

/// <summary>
/// The in-process event bus: each component takes its own named subscription, registers the events it handles on it
/// and publishes through it to every other subscription.
/// </summary>
public interface IBus
{
    public ISubscription Subscribe(string ownerName);
}
