/*
 * Maps the Answering Call setting to the answering_call JSON property as nullable text.
 */
using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// Call control settings.
/// </summary>
public record CallControlSchema
{
    [JsonPropertyName("answering_call")]
    [SettingName(Name = "Answering Call")]
    public BaseStringProperty? AnsweringCall { get; init; }
}
