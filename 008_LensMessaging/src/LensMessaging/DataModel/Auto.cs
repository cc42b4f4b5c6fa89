/*
 * Holds the time frame for automatic updates under the JSON key time_frame, and it is null when
 * absent.
 */
using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// Automatic updates.
/// </summary>
public record Auto
{
    [JsonPropertyName("time_frame")]
    public TimeFrame? TimeFrame { get; init; }
}
