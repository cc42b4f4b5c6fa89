/*
 * Splits a settings document into its JSON sections, one nullable record per section. A section
 * that is absent from the JSON stays null, so a reader must check each section before using it.
 * Only the sections that are present carry values.
 */
using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// The settings of a device or of the application, by group.
/// </summary>
public record Valnenex
{
    [JsonPropertyName("general")]
    public GeneralSchema? General { get; init; }

    [JsonPropertyName("video")]
    public VideoSchema? Video { get; init; }

    [JsonPropertyName("audio")]
    public AudioSchema? Audio { get; init; }

    [JsonPropertyName("custom")]
    public CustomSchema? Custom { get; init; }

    [JsonPropertyName("call_control")]
    public CallControlSchema? CallControl { get; init; }

    [JsonPropertyName("wireless")]
    public WirelessSchema? Wireless { get; init; }

    /// <summary>
    /// The same ManagementSchema type as Poly's management group, so telemetry settings read the
    /// same way from either record.
    /// </summary>
    [JsonPropertyName("management")]
    public ManagementSchema? ManagementSchema { get; init; }

    [JsonPropertyName("display")]
    public DisplaySchema? Display { get; init; }

    [JsonPropertyName("device")]
    public DeviceSchema? Device { get; init; }

    /// <summary>
    /// The only route to the update Policy: its automatic window, postponement counts and the
    /// switch that turns updates off.
    /// </summary>
    [JsonPropertyName("software_update")]
    public SoftwareUpdateSchema? SoftwareUpdate { get; init; }

    [JsonPropertyName("mtr")]
    public MtrSchema? Mtr { get; init; }

    [JsonPropertyName("application_management")]
    public ApplicationManagementSchema? ApplicationManagementSchema { get; init; }

    /// <summary>
    /// Kept apart from application_management; each maps to its own JSON key.
    /// </summary>
    [JsonPropertyName("application_settings")]
    public ApplicationSettingsSchema? ApplicationSettingsSchema { get; init; }
}
