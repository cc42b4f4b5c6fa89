/*
 * Maps a connected device into the JSON entity sent for device state, and wraps a set of such
 * entities in a DeviceInfoStateData payload. An entity is built either from a DeviceData snapshot
 * or by copying another entity. The DeviceData constructor copies identity and firmware fields,
 * fills DeviceSpecificInfo, and derives peer links to the other earbud and the charge case through
 * CalculatePeerConnections. Device and peer ids are lowercased wherever they enter an entity or a
 * connection, so entities built here always carry ids in one case.
 */
using System.Text.Json.Serialization;
using LensControlService.Utilities.Json;
using LensControlService.Utilities;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel
{
    /// <summary>
    /// Carries the base ProxyAgentData fields plus device identity, firmware, connection links and
    /// state, each serialized under the snake_case name in its attribute.
    /// </summary>
    public record DeviceInfoStateEntityData : ProxyAgentData
    {
        [JsonPropertyName("hardware_model")]
        public string? HardwareModel { get; init; }

        [JsonPropertyName("type")]
        public string? DeviceType { get; init; }

        [JsonPropertyName("device_id")]
        public string? DeviceId { get; init; }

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

        [JsonPropertyName("software_version")]
        public string? SoftwareVersion { get; init; }

        [JsonPropertyName("is_update_available")]
        public bool IsUpdateAvailable { get; init; }

        [JsonPropertyName("update_version")]
        public string? UpdateVersion { get; init; }

        [JsonPropertyName("device_specific_info")]
        public DeviceSpecificInfo? DeviceSpecificInfo { get; set; }

        [JsonPropertyName("connections")]
        public List<Connection> Connections { get; init; } = [];

        /// <summary>
        /// State is written and read through CustomStringEnumConverter rather than as the enum's
        /// number.
        /// </summary>
        [JsonPropertyName("state")]
        [JsonConverter(typeof(CustomStringEnumConverter))]
        public DeviceState State { get; init; }

        [JsonPropertyName("capabilities")]
        public List<string>? Capabilities { get; init; }

        [JsonPropertyName("connected")]
        public bool Connected { get; init; }

        /// <summary>
        /// Keeps "USB" when the JSON has no connection_type_to_host_pc or the parameterless
        /// constructor is used, so the value is never null from those paths.
        /// </summary>
        [JsonPropertyName("connection_type_to_host_pc")]
        public string ConnectionTypeToHostPc { get; init; } = "USB";

        [JsonPropertyName("additional_via_devices")]
        public List<string> AdditionalViaDevices { get; init; } = [];

        public DeviceInfoStateEntityData()
        {
        }

        /// <summary>
        /// Because this has the shape of the record's copy constructor, with-expressions also go
        /// through it; a field added to the record and not assigned here is dropped from copies.
        /// </summary>
        public DeviceInfoStateEntityData(DeviceInfoStateEntityData other) : base(other)
        {
            HardwareModel = other.HardwareModel;
            DeviceType = other.DeviceType;
            DeviceId = other.DeviceId;
            ProductId = other.ProductId;
            ProductName = other.ProductName;
            DeviceName = other.DeviceName;
            Manufacturer = other.Manufacturer;
            VendorId = other.VendorId;
            SoftwareVersion = other.SoftwareVersion;
            IsUpdateAvailable = other.IsUpdateAvailable;
            UpdateVersion = other.UpdateVersion;
            Connected = other.Connected;
            State = other.State;
            ConnectionTypeToHostPc = other.ConnectionTypeToHostPc;

            // DeviceSpecificInfo is assigned as is, not rebuilt, so the copy refers to whatever
            // the source refers to.
            if (other.DeviceSpecificInfo != null)
            {
                DeviceSpecificInfo = other.DeviceSpecificInfo;
            }

            // Each Connection is rebuilt through its own copy constructor into a new list, so
            // editing the copy's links leaves the source untouched; if the source list is null the
            // copy keeps its empty default.
            if (other.Connections != null)
            {
                Connections = [.. other.Connections.Select(c => new Connection(c))];
            }

            // A null Capabilities stays null in the copy rather than becoming an empty list.
            if (other.Capabilities != null)
            {
                Capabilities = [.. other.Capabilities];
            }

            if (other.AdditionalViaDevices != null)
            {
                AdditionalViaDevices = [.. other.AdditionalViaDevices];
            }
        }
        /// <summary>
        /// Capabilities, IsUpdateAvailable, UpdateVersion and Connected are not set here and keep
        /// their defaults (null, false, null, false).
        /// </summary>
        public DeviceInfoStateEntityData(DeviceData deviceData)
        {
            HardwareModel = "";
            DeviceType = "";
            // The same lowercasing is applied to the From end of every peer link, so an entity's
            // id matches the From of its own connections.
            DeviceId = deviceData.LensDeviceId.ToLower();
            ProductId = deviceData.LensProductId;
            ProductName = deviceData.ProductName;
            // DeviceName takes the product name because DeviceData supplies no separate device
            // name.
            DeviceName = deviceData.ProductName;
            Manufacturer = deviceData.ManufacturerName;
            VendorId = deviceData.Vid;
            SoftwareVersion = deviceData.FirmwareVersion;
            ConnectionTypeToHostPc = deviceData.DeviceConnectionTypeToHostPc;

            // Populate DeviceSpecificInfo from DeviceData
            DeviceSpecificInfo = new DeviceSpecificInfo
            {
                BuildCode = deviceData.BuildCode,
                ComponentVersions = new ComponentVersions
                {
                    Base = deviceData.FirmwareComponents.Base,
                    Bluetooth = deviceData.FirmwareComponents.Bluetooth,
                    Headset = deviceData.FirmwareComponents.Headset,
                    Pic = deviceData.FirmwareComponents.Pic,
                    Tuning = deviceData.FirmwareComponents.Tuning,
                    Usb = deviceData.FirmwareComponents.Usb
                },
                GenesSerialNumber = deviceData.SerialNumber,
                HeadsetType = "0",
                ModelId = deviceData.Pid,
                TattooSerialNumber = deviceData.TattooSerialNumber,
                Type = "",
                VersionHash = "",
                MacAddress = deviceData.MacAddress,
                Color = deviceData.ColorCode,
                FormFactor = deviceData.PrimaryEarbudSide.ToString()
            };

            // Calculate peer connections
            Connections = CalculatePeerConnections(deviceData);

            // Take the state from the device data
            State = deviceData.State;
        }

        /// <summary>
        /// Adds nothing when there is no charge case; when there is one, the link is always marked
        /// not connected, whatever the device state.
        /// </summary>
        private static void AddChargeCaseConnection(DeviceData deviceData, PeerDevices peerDevices, List<Connection> connections)
        {
            if (peerDevices.ChargeCase != null)
            {
                connections.Add(new Connection
                {
                    From = deviceData.LensDeviceId.ToLower(),
                    To = peerDevices.ChargeCase.GenesSerialNumber.ToLower(),
                    TargetEntityType = "device",
                    Connected = false,
                    Type = "peer"
                });
            }
        }

        /// <summary>
        /// Both ends are lowercased; Connected is true for any state except Unknown, so a device in
        /// Unknown state yields a peer link with Connected false.
        /// </summary>
        private static void AddPeerConnection(string from, string to, DeviceState state, List<Connection> connections)
        {
            connections.Add(new Connection
            {
                From = from.ToLower(),
                To = to.ToLower(),
                TargetEntityType = "device",
                Connected = state != DeviceState.Unknown,
                Type = "peer"
            });
        }

        /// <summary>
        /// Yields zero to two links: none without PeerDevices, then the other earbud link first and
        /// the charge case link second, each only when that peer exists.
        /// </summary>
        private static List<Connection> CalculatePeerConnections(DeviceData deviceData)
        {
            List<Connection> connections = [];

            PeerDevices? peerDevices = deviceData.PeerDevices;
            if (peerDevices == null)
            {
                return connections; // Return empty list if no peer devices
            }

            // Add connection to the other earbud (if exists)
            if (peerDevices.Earbud != null)
            {
                AddPeerConnection(
                    deviceData.LensDeviceId,
                    peerDevices.Earbud.GenesSerialNumber,
                    deviceData.State,
                    connections
                );
            }

            // Add connection to charge case (if exists)
            AddChargeCaseConnection(deviceData, peerDevices, connections);

            return connections;
        }
    }

    /// <summary>
    /// Top-level payload whose entities array holds the state entities built above.
    /// </summary>
    public sealed class DeviceInfoStateData
    {
        [JsonPropertyName("entities")]
        public required IEnumerable<DeviceInfoStateEntityData> Entities { get; init; }
    }
}
