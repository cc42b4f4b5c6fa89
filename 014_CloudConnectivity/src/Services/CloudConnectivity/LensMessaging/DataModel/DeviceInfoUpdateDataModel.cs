/*
 * Defines the JSON payload describing an update to one device, built on the shared ProxyAgentData
 * fields. Its fields mirror those of the state entity but are all optional, carry an action type,
 * and a copy shares the source's lists and nested objects instead of rebuilding them.
 */
using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel
{
    public record DeviceInfoUpdateData : ProxyAgentData
    {
        /// <summary>
        /// The property is named UpdateType but serialized as action_type.
        /// </summary>
        [JsonPropertyName("action_type")]
        public string? UpdateType { get; init; }

        [JsonPropertyName("type")]
        public string? DeviceType { get; init; }

        [JsonPropertyName("device_id")]
        public string? DeviceId { get; init; }

        [JsonPropertyName("software_version")]
        public string? SoftwareVersion { get; init; }

        [JsonPropertyName("is_update_available")]
        public bool IsUpdateAvailable { get; init; }

        [JsonPropertyName("update_version")]
        public string? UpdateVersion { get; init; }

        [JsonPropertyName("capabilities")]
        public List<string>? Capabilities { get; init; }

        [JsonPropertyName("connected")]
        public bool Connected { get; init; }

        [JsonPropertyName("product_id")]
        public string? ProductId { get; init; }

        [JsonPropertyName("product_name")]
        public string? ProductName { get; init; }

        [JsonPropertyName("device_name")]
        public string? DeviceName { get; init; }

        [JsonPropertyName("manufacturer")]
        public string? Manufacturer { get; init; }

        [JsonPropertyName("vendor_id")]
        public string? VendorId { get; init; }

        /// <summary>
        /// Unlike the state entity, there is no "USB" default here; an unset value stays null.
        /// </summary>
        [JsonPropertyName("connection_type_to_host_pc")]
        public string? ConnectionTypeToHostPc { get; init; }

        [JsonPropertyName("device_specific_info")]
        public DeviceSpecificInfo? DeviceSpecificInfo { get; init; }

        /// <summary>
        /// Both the list and its elements may be null.
        /// </summary>
        [JsonPropertyName("connections")]
        public List<Connection?>? Connections { get; init; }

        /// <summary>
        /// Fills the record's copy from an existing instance, so with-expressions use this
        /// constructor.
        /// </summary>
        protected DeviceInfoUpdateData(DeviceInfoUpdateData original) : base(original)
        {
            UpdateType = original.UpdateType;
            DeviceType = original.DeviceType;
            DeviceId = original.DeviceId;
            SoftwareVersion = original.SoftwareVersion;
            IsUpdateAvailable = original.IsUpdateAvailable;
            UpdateVersion = original.UpdateVersion;
            // Capabilities, DeviceSpecificInfo and Connections are assigned by reference, so the
            // copy and the original share these lists, and a change through one is seen through
            // the other.
            Capabilities = original.Capabilities;
            Connected = original.Connected;
            ProductId = original.ProductId;
            ProductName = original.ProductName;
            DeviceName = original.DeviceName;
            Manufacturer = original.Manufacturer;
            VendorId = original.VendorId;
            ConnectionTypeToHostPc = original.ConnectionTypeToHostPc;
            DeviceSpecificInfo = original.DeviceSpecificInfo;
            Connections = original.Connections;
        }

        public DeviceInfoUpdateData()
        {
        }
    }
}
