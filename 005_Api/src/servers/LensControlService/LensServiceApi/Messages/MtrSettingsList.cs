/*
 * Sends the room system's settings in a JSON message as one immutable list, which is the shared
 * empty list, not null, when unset.
 */
using System.Collections.Immutable;
using LensControlService.JsonMessageClient;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// The room system's settings.
/// </summary>
public record MtrSettingsList : JsonMessage
{
    public IImmutableList<Setting> Settings { get; init; } = ImmutableList<Setting>.Empty;
}
