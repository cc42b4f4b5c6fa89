/*
 * Polls a flag at a fixed interval until it is set, throwing TimeoutException once the limit
 * passes and letting cancellation end the wait. The flag is checked before the limit, so an event
 * that is already set returns true at once.
 */
using LensControlService.Interfaces;
using Microsoft.Extensions.Logging;

namespace LensControlService.Utilities.EventAwaiter;

/// <inheritdoc/>
public sealed class EventAwaiter(ILogger<EventAwaiter> logger) : IEventAwaiter
{
    /// <inheritdoc/>
    public async Task<bool> AwaitForEventAsync(AwaitForEventData data, CancellationToken cancellationToken)
    {
        var started = DateTime.UtcNow;
        var retryInterval = TimeSpan.FromSeconds(Math.Max(data.AwaitForEventRetryIntervalInSeconds, 0.01));
        while (!data.EventToAwait.IsSet)
        {
            // A negative limit means wait without end.
            if (data.AwaitForEventMaxLengthInSeconds >= 0 && DateTime.UtcNow - started >= TimeSpan.FromSeconds(data.AwaitForEventMaxLengthInSeconds))
            {
                throw new TimeoutException($"{data.EventName} did not occur within {data.AwaitForEventMaxLengthInSeconds} seconds");
            }

            logger.LogTrace("Waiting for {EventName}", data.EventName);
            await Task.Delay(retryInterval, cancellationToken);
        }

        return true;
    }
}
