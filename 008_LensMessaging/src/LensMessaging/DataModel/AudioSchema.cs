/*
 * Maps a device's audio settings to snake_case JSON property names for the cloud; each property is
 * nullable, so one that is absent stays unset. Every setting property also carries a SettingName
 * attribute with a device setting name.
 */
using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// Audio settings of a device, and the application's report of acoustic events.
/// </summary>
public record AudioSchema
{
    [JsonPropertyName("ringtone")]
    [SettingName(Name = "Ringtone")]
    public BaseStringProperty? Ringtone { get; init; }

    /// <summary>
    /// Sidetone level and volume are integer properties; the other audio settings are strings.
    /// </summary>
    [JsonPropertyName("sidetone_level")]
    [SettingName(Name = "Sidetone Level")]
    public BaseIntProperty? SidetoneLevel { get; init; }

    [JsonPropertyName("mute_tone")]
    [SettingName(Name = "Mute Tone")]
    public BaseStringProperty? MuteTone { get; init; }

    [JsonPropertyName("volume")]
    [SettingName(Name = "Volume")]
    public BaseIntProperty? Volume { get; init; }

    [JsonPropertyName("anc_mode")]
    [SettingName(Name = "ANC Mode")]
    public BaseStringProperty? AncMode { get; init; }

    [JsonPropertyName("transparency_mode")]
    [SettingName(Name = "Transparency Mode")]
    public BaseStringProperty? TransparencyMode { get; init; }

    [JsonPropertyName("anc_transparency_state")]
    [SettingName(Name = "ANC Transparency State")]
    public BaseStringProperty? AncTransparencyState { get; init; }

    /// <summary>
    /// Carries no SettingName, so this flag is not linked to any device setting name.
    /// </summary>
    [JsonPropertyName("report_acoustic_events")]
    public BaseBoolProperty? ReportAcousticEvents { get; init; }
}
