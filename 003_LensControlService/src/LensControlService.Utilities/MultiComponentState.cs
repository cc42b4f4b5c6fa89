namespace LensControlService.Utilities;

/// <summary>
/// The states of the two earbuds of a multi-component device.
/// </summary>
public record MultiComponentState
{
    public DeviceState LeftEarbud { get; init; }
    public DeviceState RightEarbud { get; init; }
}
