/*
 * Maps general device settings to snake_case JSON names, and all of them are nullable text
 * properties.
 */
using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// General device settings.
/// </summary>
public record GeneralSchema
{
    /// <summary>
    /// Here the JSON name device_name and the SettingName Custom Name differ, so the two cannot be
    /// derived from each other.
    /// </summary>
    [JsonPropertyName("device_name")]
    [SettingName(Name = "Custom Name")]
    public BaseStringProperty? DeviceName { get; init; }

    [JsonPropertyName("online_indicator")]
    [SettingName(Name = "Online Indicator")]
    public BaseStringProperty? OnlineIndicator { get; init; }

    [JsonPropertyName("voice_prompt_language")]
    [SettingName(Name = "Voice Prompt Language")]
    public BaseStringProperty? VoicePromptLanguage { get; init; }
}
