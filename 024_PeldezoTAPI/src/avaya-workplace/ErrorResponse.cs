/*
 * Holds an error reply's errorCode and errorDescription; each one stays null when the JSON omits
 * it.
 */
using System.Text.Json.Serialization;

namespace CallControl.Plugin.AvayaWorkplace;

public class ErrorResponse
{
  [JsonPropertyName("errorCode")] public string? ErrorCode { get; set; }

  [JsonPropertyName("errorDescription")] public string? ErrorDescription { get; set; }
}
