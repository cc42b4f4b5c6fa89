namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// The payload of a <see cref="LensMessage"/>.
/// </summary>
public record LensMessagePayload
{
    public LensMessagePayloadValue Value { get; init; } = new();
}
