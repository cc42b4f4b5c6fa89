using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace LensControlService.Executors
{
    /// <summary>
    /// Represents a device definition supported by a specific DFU executor.
    /// This is used by the DFU executor to determine if it supports a given device based on its identifiers and DFU protocol / firmware version.
    /// </summary>
    public record DfuExecutorSupportedDeviceDefinition
    {
        /// <summary>
        /// The product ID of the lens used by the device.
        /// </summary>
        [JsonPropertyName("LensProductId")]
        public string LensProductId { get; init; } = "";
        
        /// <summary>
        /// The Bluetooth ID of the device, if applicable.
        /// </summary>
        [JsonPropertyName("bluetoothId")]
        public BluetoothId BluetoothId { get; init; }

        /// <summary>
        /// The USB ID of the device, if applicable.
        /// </summary>
        [JsonPropertyName("usbId")]
        public UsbId UsbId { get; init; }

        /// <summary>
        /// The pipe ID of the device, if applicable.
        /// </summary>
        [JsonPropertyName("pipeId")]
        public PipeId PipeId { get; init; }
    }

    /// <summary>
    /// The supported device information for a specific DFU executor.
    /// This is queried by the DFU executor using --supported-devices.
    /// This will then be used to determine if the executor supports a given device, by comparing against the device's properties.
    /// </summary>
    public sealed class DfuExecutorDeviceSupportInfo
    {
        /// <summary>
        /// The file name of the DFU executor, for example "LensControlDfuBlade.exe".
        /// </summary>
        [JsonPropertyName("fileName")]
        public string FileName { get; set; } = "";

        /// <summary>
        /// The Bladerunner DFU protocol type supported by this executor.
        /// This is used to determine if the executor supports a given device, based on the device's DFU protocol version.
        /// </summary>
        [JsonPropertyName("bladerunnerDfuProtocolType")]
        public string BladerunnerDfuProtocolType { get; set; } = "";

        /// <summary>
        /// The connection types supported by this executor.
        /// </summary>
        [JsonPropertyName("connectionTypes")]
        public string[] ConnectionTypes { get; set; } = Array.Empty<string>();

        /// <summary>
        /// The list of device definitions supported by this executor.
        /// Device & Device Details from device.json are compared against this list to determine if the executor supports a given device.
        /// </summary>
        [JsonPropertyName("supportedDevices")]
        public IEnumerable<DfuExecutorSupportedDeviceDefinition> SupportedDevices { get; set; } = Array.Empty<DfuExecutorSupportedDeviceDefinition>();
    }

    /// <summary>
    /// Read from the "usbId" object of a supported-device definition. Pid and Vid must be JSON
    /// numbers, since a quoted value fails under default System.Text.Json options. An absent field
    /// leaves the value at 0. If "usbId" itself is missing, the definition's UsbId stays null even
    /// though it is declared non-nullable.
    /// </summary>
    public sealed class UsbId
    {        
        /// <summary>
        /// The PID (Product ID) of the device.
        /// </summary>
        [JsonPropertyName("pid")]
        public int Pid { get; set; }

        /// <summary>
        /// The VID (Vendor ID) of the device.
        /// </summary>
        [JsonPropertyName("vid")]
        public int Vid { get; set; } 
    }

    /// <summary>
    /// Uses the same "pid"/"vid" names as UsbId. Only the enclosing "bluetoothId" key tells the two
    /// apart. Missing fields read as 0, and a missing "bluetoothId" leaves the property null.
    /// </summary>
    public sealed class BluetoothId
    {
        /// <summary>
        /// The Bluetooth PID (Product ID) of the device.
        /// </summary>
        [JsonPropertyName("pid")]
        public int Pid { get; set; }

        /// <summary>
        /// The Bluetooth VID (Vendor ID) of the device.
        /// </summary>
        [JsonPropertyName("vid")]
        public int Vid { get; set; }
    }

    /// <summary>
    /// Id has no initializer, so a definition without "id" deserializes with a null Id rather than
    /// an empty string.
    /// </summary>
    public sealed class PipeId
    {
        /// <summary>
        /// The identifier of the named pipe (e.g. "data-pipe-1").
        /// </summary>
        [JsonPropertyName("id")]
        public string Id { get; set; }
    }
}
