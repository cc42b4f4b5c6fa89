/*
 * Routes events between in-process subscriptions kept in a dictionary by each subscription's Key.
 * Subscribe stores a subscription, Publish offers an event through TryPush to every stored
 * subscription except its source, and Unsubscribe drops one by key.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace LensControlService.Events.Implementation;

/// <summary>
/// Thread-safe bus: an event published through one subscription is pushed to every other subscription that has a
/// handler for it.
/// </summary>
public sealed class ConcurrentBus : IConcurrentBus
{
    private readonly ILogger<ConcurrentBus> logger;
    private readonly ConcurrentDictionary<string, IConcurrentSubscription> subscriptions = new();

    public ConcurrentBus(ILogger<ConcurrentBus> logger)
    {
        this.logger = logger;
    }

    public ISubscription Subscribe(string ownerName)
    {
        return this.Subscribe(new ConcurrentSubscription(this, ownerName, this.logger));
    }

    public ISubscription Subscribe(IConcurrentSubscription subscription)
    {
        // The indexer overwrites, so a second subscription with an existing key replaces the
        // first, which then gets no more events.
        this.subscriptions[subscription.Key] = subscription;
        this.logger.LogDebug("{OwnerName} subscribed to the bus", subscription.OwnerName);
        return subscription;
    }

    public void Publish(IConcurrentSubscription source, IEvent outgoingEvent)
    {
        foreach (var subscription in this.subscriptions.Values)
        {
            // Compared by reference, so a publisher never receives its own event.
            if (!ReferenceEquals(subscription, source))
            {
                subscription.TryPush(source, outgoingEvent);
            }
        }
    }

    public void Unsubscribe(IConcurrentSubscription subscription)
    {
        this.subscriptions.TryRemove(subscription.Key, out _);
    }
}
