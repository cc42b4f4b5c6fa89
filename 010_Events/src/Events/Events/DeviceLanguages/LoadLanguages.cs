using LensControlService.Utilities.Device;

namespace LensControlService.Events.Events.DeviceLanguages;

/// <summary>
/// A headset's language is to be loaded into its firmware.
/// </summary>
public record LoadLanguages : IEvent
{
    public string DeviceId { get; init; } = "";
    public string PrimaryConnectionBusDeviceId { get; init; } = "";
    public string LensProductId { get; init; } = "";
    public string FirmwareVersion { get; init; } = "";
    public LanguageCode CurrentValue { get; init; }
    public bool IsLanguageChangeForbidden { get; init; }
}
