namespace LensControlService.Events;

/// <summary>
/// The call-control client is to make the device at a path its primary device.
/// </summary>
public record SetPrimaryDevice : IEvent
{
    public PrimaryDevicePath Data { get; init; } = new();

    public record PrimaryDevicePath
    {
        public string Path { get; init; } = "";
    }
}
