/*
 * Wraps the DFU state that a self-updating device reports, with the version and result of the
 * update in a nested object. The notification body and the update info each stay null when their
 * keys are missing.
 */
using System.Text.Json.Serialization;
using LensControlService.Utilities;

namespace LensControlService.DeviceLibraries.PolyBus.Dll.Notifications;

/// <summary>
/// A DEVICE_FIRMWARE_UPDATE notification of a device that updates its own firmware.
/// </summary>
public record BusFirmwareUpdateNotification : BusNotification
{
    [JsonPropertyName("notification")]
    public FirmwareUpdateNotification? Notification { get; init; }

    public record FirmwareUpdateNotification
    {
        [JsonPropertyName("state")]
        public DeviceDFUState State { get; init; } = DeviceDFUState.dfuNone;

        [JsonPropertyName("firmware_update_info")]
        public FirmwareUpdateInfo? FirmwareUpdateInfo { get; init; }
    }

    public record FirmwareUpdateInfo
    {
        [JsonPropertyName("version")]
        public string Version { get; init; } = "";

        /// <summary>
        /// False when the key is absent, so a missing flag reads the same as a failed update.
        /// </summary>
        [JsonPropertyName("success")]
        public bool Success { get; init; }
    }
}
