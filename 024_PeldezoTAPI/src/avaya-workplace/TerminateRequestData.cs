/*
 * Defines the JSON body of a terminate request: a nullable callId and a transactionId that starts
 * as "".
 */
using System.Text.Json.Serialization;

namespace CallControl.Plugin.AvayaWorkplace;

public class TerminateRequestData
{
  [JsonPropertyName("callId")] public string? CallId { get; set; }

  [JsonPropertyName("transactionId")]
  public string TransactionId { get; set; } = string.Empty;
}
