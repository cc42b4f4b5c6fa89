using LensControlService.Events;

namespace LensControlService.DfuExecution;

/// <summary>
/// Factory interface for creating ISilentUpdateManager instances with
/// per-request device context (device provider) and subscription.
/// </summary>
public interface ISilentUpdateManagerFactory
{
    /// <summary>
    /// Creates a manager bound to the specified device provider and subscription.
    /// The returned manager's lifetime is owned by the caller and should be disposed.
    /// </summary>
    ISilentUpdateManager Create(IDfuDeviceProvider deviceProvider, ISubscription subscription);
}
