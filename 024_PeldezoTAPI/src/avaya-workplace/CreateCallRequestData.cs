/*
 * Defines the JSON body of a create-call request, with property names fixed by JsonPropertyName
 * attributes.
 */
using System.Text.Json.Serialization;

namespace CallControl.Plugin.AvayaWorkplace;

public class CreateCallRequestData
{
  [JsonPropertyName("remotePartyNumber")] public string? RemotePartyNumber { get; set; }

  [JsonPropertyName("video")] public bool Video { get; set; }

  [JsonPropertyName("subject")] public string? Subject { get; set; }

  [JsonPropertyName("conferencePasscode")] public string? ConferencePasscode { get; set; }

  [JsonPropertyName("lineAppearanceOwner")] public string? LineAppearanceOwner { get; set; }

  [JsonPropertyName("lineAppearanceId")] public int LineAppearanceId { get; set; }

  /// <summary>
  /// TransactionId starts as "" rather than null. Video and LineAppearanceId default to false and 0
  /// when they are not set.
  /// </summary>
  [JsonPropertyName("transactionId")]
  public string TransactionId { get; set; } = string.Empty;
}
