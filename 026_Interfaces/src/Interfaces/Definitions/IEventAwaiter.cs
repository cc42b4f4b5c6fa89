using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.Interfaces;

/// <summary>
/// Waits for the event of an <see cref="AwaitForEventData"/> to be set.
/// </summary>
public interface IEventAwaiter
{
    /// <summary>
    /// Returns true once the event is set; throws <see cref="TimeoutException"/> when its maximum time passes first
    /// and <see cref="TaskCanceledException"/> when the token is cancelled.
    /// </summary>
    Task<bool> AwaitForEventAsync(AwaitForEventData data, CancellationToken cancellationToken);
}
