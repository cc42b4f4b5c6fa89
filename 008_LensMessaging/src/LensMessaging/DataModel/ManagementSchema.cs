using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// Telemetry reporting: whether it is on, to which server, and whether the application was preloaded.
/// </summary>
public record ManagementSchema
{
    [JsonPropertyName("reports_enabled")]
    public BaseBoolProperty? ReportsEnabled { get; init; }

    [JsonPropertyName("reports_server")]
    public BaseStringProperty? ReportsServer { get; init; }

    [JsonPropertyName("preload")]
    public BaseBoolProperty? Preload { get; init; }
}
