using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// When automatic updates run and how often they are checked.
/// </summary>
public record TimeFrame
{
    [JsonPropertyName("start_time")]
    public BaseDataProperty? StartTime { get; init; }

    [JsonPropertyName("end_time")]
    public BaseDataProperty? EndTime { get; init; }

    [JsonPropertyName("check_interval")]
    public BaseDataProperty? CheckInterval { get; init; }
}
