namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// A device event for the Lens cloud: the device (none for the application itself), the application that reports it, and the event.
/// </summary>
public record LensMessage : ILensMessage
{
    public string? DeviceId { get; init; }

    public string AppName { get; init; } = "";

    public LensMessagePayload Payload { get; init; } = new();
}
