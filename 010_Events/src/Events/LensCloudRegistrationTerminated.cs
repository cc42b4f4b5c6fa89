namespace LensControlService.Events;

/// <summary>
/// The service's registration with the Lens cloud has ended (log-out).
/// </summary>
public record LensCloudRegistrationTerminated : IEvent;
