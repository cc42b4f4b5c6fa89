/*
 * Defines the JSON shapes exchanged with the Workplace client. Each outbound request wraps its
 * payload under one versioned type key. Each incoming message is read into one AvayaResponse,
 * whose properties each bind to one such key, so whichever key a message carries fills the
 * matching property and the rest stay null.
 */
using System.Text.Json.Serialization;

namespace CallControl.Plugin.AvayaWorkplace;

///////////////////////////////////////////////////////////////////////////////////
// outbound messages
public class TerminateRequest
{
  /// <summary>
  /// Serializing a request gives an object with this single key whose value is the payload. Data
  /// starts as new(), so a fresh instance serializes with a default payload rather than null.
  /// </summary>
  [JsonPropertyName("vnd.avaya.clientresources.call.TerminateRequest.v1")]
  public TerminateRequestData Data { get; set; } = new();
}

public class MuteRequest
{
  [JsonPropertyName("vnd.avaya.clientresources.call.MuteRequest.v1")]
  public MuteRequestData Data { get; set; } = new();
}

public class CreateCallRequest
{
  [JsonPropertyName("vnd.avaya.clientresources.call.CreateRequest.v1")]
  public CreateCallRequestData Data { get; set; } = new();
}

public class DTMFRequest
{
  [JsonPropertyName("vnd.avaya.clientresources.call.DTMFRequest.v1")]
  public DTMFRequestData Data { get; set; } = new();
}

public class DTMFRequestData
{
  /// <summary>
  /// CallId is nullable while the other two fields default to an empty string, so an unset CallId
  /// is written as null, but an unset dtmfString or transactionId is written as "".
  /// </summary>
  [JsonPropertyName("callId")] public string? CallId { get; set; }

  [JsonPropertyName("dtmfString")] public string DtmfString { get; set; } = string.Empty;

  [JsonPropertyName("transactionId")]
  public string TransactionId { get; set; } = string.Empty;
}

///////////////////////////////////////////////////////////////////////////////////
// incoming messages
public class AvayaResponse
{
  /// <summary>
  /// Read from the top level of the message, beside whichever typed key is present.
  /// </summary>
  [JsonPropertyName("transactionId")] public string? TransactionId { get; set; }

  /// <summary>
  /// Typed as object, so System.Text.Json keeps the payload as an untyped JsonElement instead of
  /// binding it to RegisterResponseData.
  /// </summary>
  [JsonPropertyName("vnd.avaya.clientresources.RegisterResponse.v1")]
  public object? RegisterResponse { get; set; }

  [JsonPropertyName("vnd.avaya.clientresources.Error.v1")]
  public ErrorResponse? Error { get; set; }

  [JsonPropertyName("vnd.avaya.clientresources.call.UpdatedEvent.v1")]
  public CallUpdatedEvent? UpdatedEvent { get; set; }

  [JsonPropertyName("vnd.avaya.clientresources.Call.v1")]
  public AvayaCallInfo? Call { get; set; }   // used for CreateCallResponse

  /// <summary>
  /// Accept, hold and mute responses reuse CallUpdatedEvent, so their call data sits one level
  /// deeper, under the nested Call.v1 key. The top-level Call property above holds the call object
  /// directly.
  /// </summary>
  [JsonPropertyName("vnd.avaya.clientresources.call.AcceptResponse.v1")]
  public CallUpdatedEvent? AcceptedEvent { get; set; }

  [JsonPropertyName("vnd.avaya.clientresources.call.HoldResponse.v1")]
  public CallUpdatedEvent? HoldEvent { get; set; }

  [JsonPropertyName("vnd.avaya.clientresources.call.MuteResponse.v1")]
  public CallUpdatedEvent? MuteEvent { get; set; }
}

/// <summary>
/// Reads the register payload as a typed object with its own transactionId, unlike the object-typed
/// property on AvayaResponse.
/// </summary>
public class RegisterResponse
{
  [JsonPropertyName("vnd.avaya.clientresources.RegisterResponse.v1")]
  public RegisterResponseData? Data { get; set; }
}

public class RegisterResponseData
{
  [JsonPropertyName("transactionId")] public string? TransactionId { get; set; }
}

public class CallUpdatedEvent
{
  [JsonPropertyName("vnd.avaya.clientresources.Call.v1")]
  public AvayaCallInfo Call { get; set; } = new();
}

public class AvayaCallInfo
{
  [JsonPropertyName("callId")] public string? CallId { get; set; }

  [JsonPropertyName("callState")] public string? CallState { get; set; }

  /// <summary>
  /// Flags such as muted and videoPossible are bound as strings; with default serializer options a
  /// JSON true or false in these fields fails to deserialize.
  /// </summary>
  [JsonPropertyName("muted")] public string? Muted { get; set; }

  [JsonPropertyName("remote")] public string? Remote { get; set; }

  [JsonPropertyName("remoteIdentityPrivacy")] public string? RemoteIdentityPrivacy { get; set; }

  [JsonPropertyName("remotePartyName")] public string? RemotePartyName { get; set; }

  [JsonPropertyName("remotePartyNumber")] public string? RemotePartyNumber { get; set; }

  [JsonPropertyName("subject")] public string? Subject { get; set; }

  [JsonPropertyName("videoDirection")] public string? VideoDirection { get; set; }

  [JsonPropertyName("videoPossible")] public string? VideoPossible { get; set; }
}
