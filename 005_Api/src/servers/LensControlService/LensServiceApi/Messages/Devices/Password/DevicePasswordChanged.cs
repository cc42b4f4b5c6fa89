using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages.Devices.Password;

/// <summary>
/// The result of changing a device's password.
/// </summary>
public record DevicePasswordChanged : JsonMessage
{
    public string DeviceId { get; init; } = "";
    public bool Status { get; init; }
    public string ErrorDesc { get; init; } = "";
}
