namespace LensControlService.Events;

/// <summary>
/// The call-control client is asked for its primary device.
/// </summary>
public record GetPrimaryDevice : IEvent;
