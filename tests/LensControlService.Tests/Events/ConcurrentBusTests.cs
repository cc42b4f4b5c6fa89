/*
 * Tests ConcurrentBus delivery between subscriptions. Each Subscribe returns a named handle that
 * can publish and can register blocking and non-blocking handlers. The handlers run inside that
 * handle's WaitForEventsAsync loop. One test covers order, fan-out, the publisher's own events, an
 * unhandled type and disposal; the other covers handlers that throw.
 */
using System.Collections.Concurrent;
using LensControlService.Events;
using LensControlService.Events.Implementation;
using Microsoft.Extensions.Logging.Abstractions;

namespace LensControlService.Tests.Events;

public class ConcurrentBusTests
{
    private sealed record Ping(int Number) : IEvent;

    private sealed record Unhandled : IEvent;

    /// <summary>
    /// Polls every 10 ms for up to ten seconds, then asserts the condition, so a timeout fails
    /// instead of hanging.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition() && DateTime.UtcNow < deadline)
        {
            await Task.Delay(10);
        }

        Assert.True(condition());
    }

    [Fact]
    public async Task PublishedEventsReachEveryOtherSubscriberInPublishOrderUntilItIsDisposed()
    {
        var bus = new ConcurrentBus(NullLogger<ConcurrentBus>.Instance);
        var ownEvents = new ConcurrentQueue<int>();
        var blocking = new ConcurrentQueue<int>();
        var nonBlocking = new ConcurrentQueue<int>();
        var other = new ConcurrentQueue<int>();
        // The publisher also handles Ping, which shows it never receives its own events.
        var publisher = bus.Subscribe("publisher").RegisterBlocking<Ping>(p => ownEvents.Enqueue(p.Number));
        var receiver = bus.Subscribe("receiver")
            .RegisterBlocking<Ping>(p => blocking.Enqueue(p.Number))
            .RegisterNonBlocking<Ping>(p =>
            {
                nonBlocking.Enqueue(p.Number);
                return Task.CompletedTask;
            });
        var otherReceiver = bus.Subscribe("other").RegisterBlocking<Ping>(p => other.Enqueue(p.Number));
        using var stop = new CancellationTokenSource();
        // All three loops run until the token is cancelled; awaiting them at the end makes a
        // faulted loop fail the test.
        var loops = Task.WhenAll(
            publisher.WaitForEventsAsync(stop.Token),
            receiver.WaitForEventsAsync(stop.Token),
            otherReceiver.WaitForEventsAsync(stop.Token));

        var expected = Enumerable.Range(1, 200).ToList();
        // An event that no handler takes goes first and must not hold up the Pings after it.
        publisher.Publish(new Unhandled());
        expected.ForEach(n => publisher.Publish(new Ping(n)));
        await Until(() => other.Count == 200 && blocking.Count == 200 && nonBlocking.Count == 200);
        // Both handlers of one subscriber, and the other subscriber, each saw 1 to 200 in publish
        // order.
        Assert.Equal(expected, blocking);
        Assert.Equal(expected, nonBlocking);
        Assert.Equal(expected, other);

        // After Dispose the receiver gets nothing more, while the other subscriber still gets Ping
        // 201.
        receiver.Dispose();
        publisher.Publish(new Ping(201));
        await Until(() => other.Count == 201);
        Assert.Equal(200, blocking.Count);
        // The publisher's own handler never ran for any of the 201 Pings.
        Assert.Empty(ownEvents);

        stop.Cancel();
        await loops;
    }

    [Fact]
    public async Task AHandlerThatThrowsDoesNotStopTheEventsThatFollow()
    {
        var bus = new ConcurrentBus(NullLogger<ConcurrentBus>.Instance);
        var handled = new ConcurrentQueue<int>();
        var publisher = bus.Subscribe("publisher");
        var receiver = bus.Subscribe("receiver")
            .RegisterBlocking<Ping>(p =>
            {
                // Only the first Ping throws; the second must still be handled.
                if (p.Number == 1)
                {
                    throw new InvalidOperationException("first event fails");
                }

                handled.Enqueue(p.Number);
            })
            .RegisterNonBlocking<Ping>(_ => throw new InvalidOperationException("non-blocking handler fails"));
        using var stop = new CancellationTokenSource();
        var loop = receiver.WaitForEventsAsync(stop.Token);

        publisher.Publish(new Ping(1));
        publisher.Publish(new Ping(2));
        await Until(() => handled.Count == 1);
        // Exactly Ping 2 was handled, so the loop survived both failures on Ping 1.
        Assert.Equal([2], handled);

        stop.Cancel();
        await loop;
    }
}
