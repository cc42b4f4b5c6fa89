/*
 * Extends IBus with subscribe, publish and unsubscribe overloads that take concurrent
 * subscriptions, and Publish also receives the sending subscription.
 */
namespace LensControlService.Events.Implementation;

public interface IConcurrentBus : IBus
{
  public ISubscription Subscribe(IConcurrentSubscription subscription);
  public void Publish(IConcurrentSubscription source, IEvent outgoingEvent);
  public void Unsubscribe(IConcurrentSubscription subscription);
}
