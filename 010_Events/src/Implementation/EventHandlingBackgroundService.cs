using LensControlService.Events.Implementation;
using LensControlService.Interfaces;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LensControlService.Events;

/// <summary>
/// Base of the service's hosted components: it takes a subscription named after the service, runs
/// <see cref="InitializeAsync"/> and then the subscription's event loop until the host stops, and on stop calls
/// <see cref="Shutdown"/> and waits for the tracked tasks, all within the service's shutdown timeout.
/// </summary>
public abstract class EventHandlingBackgroundService : BackgroundService
{
    protected ILogger logger;
    protected readonly string name;
    protected ISubscription subscription;
    protected readonly TasksTracker tasksTracker;
    protected CancellationToken gracefulShutdownToken;
    private readonly TimeSpan shutdownTimeout;
    private readonly CancellationTokenSource stopRequested = new();

    protected EventHandlingBackgroundService(ILogger logger, string serviceType, IBus eventBus, TimeSpan? shutdownTimeout = null)
    {
        this.logger = logger;
        this.name = serviceType;
        this.subscription = eventBus.Subscribe(serviceType);
        this.tasksTracker = new TasksTracker(logger);
        this.shutdownTimeout = shutdownTimeout ?? ShutdownTimeouts.DefaultBackgroundService;
    }

    /// <summary>
    /// Stops this service's event loop while the host goes on running.
    /// </summary>
    public void Stop()
    {
        this.stopRequested.Cancel();
    }

    protected virtual Task InitializeAsync(CancellationToken gracefulShutdownToken)
    {
        return Task.CompletedTask;
    }

    protected virtual void Shutdown(CancellationToken ungracefulShutdownToken)
    {
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var graceful = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken, this.stopRequested.Token);
        this.gracefulShutdownToken = graceful.Token;
        this.logger.LogInformation("{ServiceName} started", this.name);
        await this.InitializeAsync(this.gracefulShutdownToken);
        await this.subscription.WaitForEventsAsync(this.gracefulShutdownToken);
        this.logger.LogInformation("{ServiceName} stopped handling events", this.name);
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        using var ungraceful = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        ungraceful.CancelAfter(this.shutdownTimeout);
        await base.StopAsync(ungraceful.Token);
        this.Shutdown(ungraceful.Token);
        await this.tasksTracker.WaitAllAsync(ungraceful.Token);
    }

    public sealed override void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            this.subscription.Dispose();
            this.stopRequested.Dispose();
            base.Dispose();
        }
    }
}
