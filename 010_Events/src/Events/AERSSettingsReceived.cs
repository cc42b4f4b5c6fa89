namespace LensControlService.Events;

/// <summary>
/// A client sends acoustic-exposure (AERS) settings for a device.
/// </summary>
public record AERSSettingsReceived : IEvent
{
    public string DevicePath { get; init; } = "";
    public List<AersSetting> Settings { get; init; } = new();

    public record AersSetting
    {
        public string Name { get; init; } = "";
        public string Value { get; init; } = "";
        public string Value2 { get; init; } = "";
    }
}
