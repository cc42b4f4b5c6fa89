using System.Text.Json.Serialization;
using LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// The telemetry settings of an entity; in a device policy, also the settings that it sets or locks, by group.
/// </summary>
public record Poly
{
    [JsonPropertyName("management")]
    public ManagementSchema? ManagementSchema { get; init; }

    public VideoPolicyUpdates? VideoPolicyUpdates { get; init; }

    public AudioPolicyUpdates? AudioPolicyUpdates { get; init; }

    public CustomPolicyUpdates? CustomPolicyUpdates { get; init; }

    public GeneralUpdateSchema? GeneralSettingsPolicyUpdate { get; init; }

    public DiagnosticsPolicyUpdate? DiagnosticsPolicyUpdate { get; init; }

    public CallControlUpdate? CallControlUpdates { get; init; }

    public WirelessSettingsSchema? WirelessSettingsUpdate { get; init; }

    public DisplayPolicyUpdates? DisplayPolicyUpdates { get; init; }

    public MtrSchema? MtrUpdate { get; init; }
}
