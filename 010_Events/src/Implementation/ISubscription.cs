using System;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.Events;

/// <summary>
/// One component's connection to the bus. Handlers run in <see cref="WaitForEventsAsync"/>, one event at a time and in
/// publish order; a blocking handler finishes before the next event, a non-blocking one is started and tracked.
/// </summary>
public interface ISubscription : IDisposable
{
    public ISubscription RegisterBlocking<T>(Action<T> handler) where T : IEvent;
    public ISubscription RegisterNonBlocking<T>(Func<T, Task> handler) where T : IEvent;
    public void Publish(IEvent outgoingEvent);
    public Task WaitForEventsAsync(CancellationToken cancellationToken);
}
