/*
 * Holds the camera's presenter tracking mode as one string setting, read and written under the
 * JSON key "mode".
 */
using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// The camera's presenter tracking.
/// </summary>
public record PresenterTracking
{
    [JsonPropertyName("mode")]
    [SettingName(Name = "Presenter Tracking Mode")]
    public BaseStringProperty? Mode { get; init; }
}
