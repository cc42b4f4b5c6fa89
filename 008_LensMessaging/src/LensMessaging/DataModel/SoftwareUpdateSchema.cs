/*
 * Wraps the update policy under the JSON key "policy"; its setter, unlike init, allows change
 * after construction.
 */
using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// Software update settings.
/// </summary>
public record SoftwareUpdateSchema
{
    [JsonPropertyName("policy")]
    public Policy? Policy { get; set; }
}
