using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel
{
    /// <summary>
    /// Schema for the wireless network connectivity/settings.
    /// </summary>
    /// <param name="ClearTrustedDevices">A string value of "1" or "0" if the trusted/paired Bluetooth devices should be cleared.</param>
    /// <param name="ConnectionIndication">A string value of "1" or "0" if a connection indicator button enabled on the device.</param>
    /// <param name="KeepLinkUpLink">A string value of "1" or "0" if the wireless connection to the touchscreen user interface is kept constant/active.  When primary connection is a docking connection, keeps the HDMI out connection to the motherboard active during an active meeting.</param>
    /// <param name="InstaDockEnable">A string value of "1" or "0" if the touch panel device proximity sensor is enabled and can change the room mode to an action based on user presence.</param>
    /// <param name="InstaDockDistance">A string value of Near, Regular, or Far on the proximity sensor distance that triggers a change in room state based on user proximity to the device.</param>
    /// <param name="BluetoothEnabled">A string value of "1" or "0" if the touch panel is enabled to connect via Bluetooth.</param>
    /// <param name="SecureBluetooth">A string value of "1" or "0" if the Bluetooth connection requires a secure authentication procedure.  When disabled the Bluetooth connections do not require any PIN and accept all Bluetooth pairing.  It is possible that the security mode can be additionally updated to ensure that the only acceptable pairing process is Just Works (1) which does not require PIN but may request on users tablets to accaept the pairing.</param>
    /// <param name="ExclusiveConnection">A string value of "1" or "0" is applicable to a cabling docking connection and will enable Bluetooth connection only if the touchscreen user interface cable is connected via the docking USB-C connection.  This prevents wireless connections during a regular meeting but does aloow Bluetooth connection if the device was alraedy docked before a meeting started.</param>
    public record WirelessSchema
    {
        /// <summary>
        /// Every field here is a string property, even the "1"/"0" flags, so a flag has to be
        /// compared as the text "1" rather than read as a bool. An absent field converts to null,
        /// never to "0". Setting names keep their spaces and capitals as written.
        /// </summary>
        [JsonPropertyName("clear_trusted_devices")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [SettingName(Name = "Clear Trusted Device List")]
        public BaseStringProperty? ClearTrustedDevices { get; init; }

        [JsonPropertyName("connection_indication")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [SettingName(Name = "Connection Indication")]
        public BaseStringProperty? ConnectionIndication { get; init; }

        /// <summary>
        /// The wire key is "keep_link_up" whatever the C# property is called.
        /// </summary>
        [JsonPropertyName("keep_link_up")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [SettingName(Name = "Keep Link Up")]
        public BaseStringProperty? KeepLinkUpLink { get; init; }

        /// <summary>
        /// The bluetooth_quick_connect keys map to the InstaDock settings. The JSON name and the
        /// setting name share no wording, so neither can be derived from the other.
        /// </summary>
        [JsonPropertyName("bluetooth_quick_connect")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [SettingName(Name = "InstaDock Enable")]
        public BaseStringProperty? InstaDockEnable { get; init; }

        /// <summary>
        /// Holds one of the words Near, Regular or Far rather than a "1"/"0" flag.
        /// </summary>
        [JsonPropertyName("bluetooth_quick_connect_distance")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [SettingName(Name = "InstaDock Distance")]
        public BaseStringProperty? InstaDockDistance { get; init; }

        /// <summary>
        /// The key is plain "bluetooth", while the setting name is "Bluetooth Enabled".
        /// </summary>
        [JsonPropertyName("bluetooth")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [SettingName(Name = "Bluetooth Enabled")]
        public BaseStringProperty? BluetoothEnabled { get; init; }

        [JsonPropertyName("secure_bluetooth")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [SettingName(Name = "Bluetooth Secure Connection")]
        public BaseStringProperty? SecureBluetooth { get; init; }

        [JsonPropertyName("exclusive_connection")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [SettingName(Name = "Exclusive Connection")]
        public BaseStringProperty? ExclusiveConnection { get; init; }
    }

}
