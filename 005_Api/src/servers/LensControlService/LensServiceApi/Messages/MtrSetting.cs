/*
 * Wraps one device-API setting in a JSON message; when unset it holds a new setting, not null.
 */
using LensControlService.JsonMessageClient;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// A room-system setting.
/// </summary>
public record MtrSetting : JsonMessage
{
    public Setting Setting { get; init; } = new();
}
