/*
 * Defines the JSON body of a hold request. Held is text, not a bool, and like TransactionId it
 * starts as "".
 */
using System.Text.Json.Serialization;

namespace CallControl.Plugin.AvayaWorkplace;

public class HoldRequestData
{
  [JsonPropertyName("callId")] public string? CallId { get; set; }

  [JsonPropertyName("held")] public string Held { get; set; } = string.Empty;

  [JsonPropertyName("transactionId")]
  public string TransactionId { get; set; } = string.Empty;
}
