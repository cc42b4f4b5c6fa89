using LensControlService.Events;

namespace LensControlService.DeviceLibraries;

/// <summary>
/// Acoustic-exposure (AERS) settings for the device library to send to a device.
/// </summary>
public sealed record BusAERSEventSetting
{
    public string DeviceId { get; init; } = "";
    public List<AERSSettingsReceived.AersSetting> Settings { get; init; } = new();
}
