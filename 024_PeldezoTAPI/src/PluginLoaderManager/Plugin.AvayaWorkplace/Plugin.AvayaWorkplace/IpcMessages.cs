/*
 * Defines the JSON payloads for the IPC channel. Each request class holds a single Data property
 * whose JsonPropertyName is a versioned, namespaced message key. A request therefore serializes as
 * one object keyed by that name, with the payload fields nested inside.
 */
using System.Text.Json.Serialization;
namespace CallControl.Plugin.AvayaWorkplace
{
    // RegisterRequest messages
    public class RegisterRequest
    {
        [JsonPropertyName("vnd.avaya.clientresources.RegisterRequest.v1")]
        public RegisterRequestData Data { get; set; } = new RegisterRequestData();
    }

    // TransactionId is mandatory in Register and Unregister request
    public class RegisterRequestData
    {
        /// <summary>
        /// Defaults to a fixed application identifier, so a newly constructed register request
        /// already carries it; only the transaction id has to be filled in.
        /// </summary>
        [JsonPropertyName("applicationId")]
        public string ApplicationId { get; set; } = "Norsafen";
        [JsonPropertyName("transactionId")]
        public string TransactionId { get; set; } = string.Empty;
    }

    // UnregisterRequest messages
    // TransactionId is mandatory in Register and Unregister request
    public class UnregisterRequest
    {
        [JsonPropertyName("vnd.avaya.clientresources.UnregisterRequest.v1")]
        public UnregisterRequestData Data { get; set; } = new UnregisterRequestData();
    }

    // TransactionId is mandatory in Register and Unregister request
    public class UnregisterRequestData
    {
        [JsonPropertyName("transactionId")]
        public string TransactionId { get; set; } = string.Empty;
    }
    
    // AcceptRequest messages
    public class AcceptRequest
    {
        [JsonPropertyName("vnd.avaya.clientresources.call.AcceptRequest.v1")]
        public AcceptRequestData Data { get; set; } = new AcceptRequestData();
    }

    public class AcceptRequestData
    {
        /// <summary>
        /// Nullable and without a default, unlike TransactionId, which starts empty.
        /// System.Text.Json writes a null CallId as JSON null unless the serializer options say
        /// otherwise.
        /// </summary>
        [JsonPropertyName("callId")]
        public string? CallId { get; set; }
        [JsonPropertyName("transactionId")]
        public string TransactionId { get; set; } = string.Empty;
    }

    // HoldRequest messages
    public class HoldRequest
    {
        [JsonPropertyName("vnd.avaya.clientresources.call.HoldRequest.v1")]
        public HoldRequestData Data { get; set; } = new HoldRequestData();
    }
}
