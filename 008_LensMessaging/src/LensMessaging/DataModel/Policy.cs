using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// The update policy: automatic update window, postponements and whether updates are off.
/// </summary>
public record Policy
{
    [JsonPropertyName("auto")]
    public Auto? Auto { get; init; }

    [JsonPropertyName("allow_update_postpone_times")]
    public BaseIntProperty? AllowUpdatePostponeTimes { get; init; }

    [JsonPropertyName("disable_software_update")]
    public BaseBoolProperty? DisableSoftwareUpdate { get; init; }

    [JsonPropertyName("allow_firmware_update_postpone_times")]
    public BaseIntProperty? AllowFirmwareUpdatePostponeTimes { get; init; }
}
