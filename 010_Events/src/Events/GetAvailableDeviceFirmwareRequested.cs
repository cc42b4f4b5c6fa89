using LensControlService.LensServiceApi.Messages;

namespace LensControlService.Events;

/// <summary>
/// A client asked for the firmware versions available for a device.
/// </summary>
public record GetAvailableDeviceFirmwareRequested : IEvent
{
    public GetAvailableDeviceFirmware Request { get; init; } = new();
}
