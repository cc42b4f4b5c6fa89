/*
 * Defines the JSON body of a mute request. Muted is text, not a bool, and like TransactionId it
 * starts as "".
 */
using System.Text.Json.Serialization;

namespace CallControl.Plugin.AvayaWorkplace;

public class MuteRequestData
{
  [JsonPropertyName("callId")] public string? CallId { get; set; }

  [JsonPropertyName("muted")] public string Muted { get; set; } = string.Empty;

  [JsonPropertyName("transactionId")]
  public string TransactionId { get; set; } = string.Empty;
}
