namespace LensControlService.Events;

/// <summary>
/// The device library reports which device is now primary for call control.
/// </summary>
public record NewPrimaryDeviceSet : IEvent
{
    public PrimaryDevice Data { get; init; } = new();

    public record PrimaryDevice
    {
        public string Id { get; init; } = "";
    }
}
