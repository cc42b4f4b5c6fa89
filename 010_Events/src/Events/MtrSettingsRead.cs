using LensControlService.ValnenexDeviceApi;
using System.Collections.Immutable;

namespace LensControlService.Events;

/// <summary>
/// The room system's settings have been read.
/// </summary>
public record MtrSettingsRead : IEvent
{
    public IImmutableList<Setting> Settings { get; init; } = ImmutableList<Setting>.Empty;
}
