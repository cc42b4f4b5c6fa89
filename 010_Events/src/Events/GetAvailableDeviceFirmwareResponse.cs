using LensControlService.LensServiceApi.Messages;

namespace LensControlService.Events;

/// <summary>
/// The firmware versions available for a device.
/// </summary>
public record GetAvailableDeviceFirmwareResponse : IEvent
{
    public AvailableDeviceFirmware Response { get; init; } = new();
}
