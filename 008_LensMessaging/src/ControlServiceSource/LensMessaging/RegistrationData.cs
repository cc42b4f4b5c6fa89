/*
 * Record of one device's registration details, defaulting to empty identifiers, an empty frame id,
 * a DoNotSend status and a default timestamp.
 */
namespace LensControlService.LensMessaging;

internal record RegistrationData
{
    public string DeviceId { get; init; } = "";

    public string LensDeviceId { get; init; } = "";

    public string LensProductId { get; init; } = "";

    public Guid FrameId { get; init; } = default;

    public DevicePolicyRegistrationStatus Status { get; init; } = DevicePolicyRegistrationStatus.DoNotSend;

    public DateTime Timestamp { get; init; } = default;
}
