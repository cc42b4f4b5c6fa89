/*
 * Maps the camera section: three flat settings, each tagged with a display name through
 * SettingName, and two nested groups whose own properties carry their names.
 */
using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// Camera settings, with the perimeter and presenter tracking groups.
/// </summary>
public record VideoSchema
{
    [JsonPropertyName("anti_flicker")]
    [SettingName(Name = "Anti Flicker")]
    public BaseStringProperty? AntiFlicker { get; init; }

    [JsonPropertyName("brightness")]
    [SettingName(Name = "Brightness")]
    public BaseIntProperty? Brightness { get; init; }

    [JsonPropertyName("privacy_mode")]
    [SettingName(Name = "Privacy Mode")]
    public BaseStringProperty? PrivacyMode { get; init; }

    /// <summary>
    /// Here the enabled flag is a string property, not a bool.
    /// </summary>
    [JsonPropertyName("perimeter")]
    public ValnenexPerimeter? Perimeter { get; init; }

    [JsonPropertyName("presenter_tracking")]
    public PresenterTracking? PresenterTracking { get; init; }
}
