using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// Management settings of the application.
/// </summary>
public record ApplicationManagementSchema
{
    [JsonPropertyName("reports_enabled")]
    public BaseBoolProperty? ReportsEnabled { get; init; }
}
