namespace LensControlService.Events;

/// <summary>
/// The service has registered with the Lens cloud.
/// </summary>
public record LensCloudRegistrationComplete : IEvent;
