using System.Text.Json.Serialization;

namespace LensControlService.DeviceLibraries.PolyBus.Dll.DataModel;

/// <summary>
/// What the PolyBus library adds about a headset behind a base or dongle.
/// </summary>
public record AdditionalHeadsetState
{
    [JsonPropertyName("headset_pid")] public string HeadsetPid { get; init; } = "";
    [JsonPropertyName("is_language_change_forbidden")] public bool IsLanguageChangeForbidden { get; init; }
}
