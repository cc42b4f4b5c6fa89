using LensControlService.Utilities.Device;

namespace LensControlService.Events.Events.DeviceLanguages;

/// <summary>
/// The languages that a headset's firmware offers are to be read.
/// </summary>
public record LanguagesReadRequested : IEvent
{
    public string DeviceId { get; init; } = "";
    public string PrimaryConnectionBusDeviceId { get; init; } = "";
    public string LensProductId { get; init; } = "";
    public string FirmwareVersion { get; init; } = "";
    public LanguageCode CurrentValue { get; init; }
    public bool IsLanguageChangeForbidden { get; init; }
}
