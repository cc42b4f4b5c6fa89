/*
 * Checks that an EventHandlingBackgroundService subclass handles a bus event and stops within its
 * shutdown timeout even though a tracked task never ends. Worker registers on the base class's
 * subscription and adds an endless task to the base tracker. StopAsync must then call Shutdown and
 * complete ExecuteTask.
 */
using System.Diagnostics;
using LensControlService.Events;
using LensControlService.Events.Implementation;
using Microsoft.Extensions.Logging.Abstractions;

namespace LensControlService.Tests.Events;

public class EventHandlingBackgroundServiceTests
{
    private sealed record WorkRequested : IEvent;

    private sealed class Worker : EventHandlingBackgroundService
    {
        public Worker(IBus eventBus)
            : base(NullLogger.Instance, nameof(Worker), eventBus, TimeSpan.FromMilliseconds(500))
        {
            this.subscription.RegisterBlocking<WorkRequested>(_ =>
            {
                // Work that never ends by itself: the stop must not wait for it past the shutdown timeout.
                this.tasksTracker.Add(Task.Delay(Timeout.Infinite));
                this.Handled.TrySetResult();
            });
        }

        /// <summary>
        /// Continuations run asynchronously, so the test's await does not resume on the bus
        /// handler's thread.
        /// </summary>
        public TaskCompletionSource Handled { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public bool ShutdownCalled { get; private set; }

        protected override void Shutdown(CancellationToken ungracefulShutdownToken)
        {
            this.ShutdownCalled = true;
        }
    }

    [Fact]
    public async Task AServiceHandlesAnEventAndStopsWithinItsShutdownTimeout()
    {
        var bus = new ConcurrentBus(NullLogger<ConcurrentBus>.Instance);
        using var worker = new Worker(bus);
        await worker.StartAsync(CancellationToken.None);

        bus.Subscribe("client").Publish(new WorkRequested());
        await worker.Handled.Task.WaitAsync(TimeSpan.FromSeconds(10));

        var clock = Stopwatch.StartNew();
        await worker.StopAsync(CancellationToken.None);
        // Five seconds leave a wide margin over the 500 ms timeout but still fail if the stop
        // waited on the endless task.
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(5), $"stopping took {clock.Elapsed}");
        Assert.True(worker.ShutdownCalled);
        Assert.True(worker.ExecuteTask!.IsCompleted);
    }
}
