/*
 * Immutable request to schedule or start a firmware update for one device, identified by Id, with
 * the firmware's version, id, URL and file, a language, and flags for timing, silence, policy
 * origin and daily recheck.
 */
using LensControlService.LensServiceApi.Messages;

namespace LensControlService.Events;

/// <summary>
/// A firmware update of a device is to be scheduled or started.
/// </summary>
public record ScheduleDfuRequested : IEvent
{
    public Guid Id { get; init; }
    public string DeviceId { get; init; } = "";
    public DfuExecutionType DfuType { get; init; }
    public string FirmwareVersion { get; init; } = "";
    public string FirmwareId { get; init; } = "";
    public string FirmwareUrl { get; init; } = "";
    public string FirmwareFile { get; init; } = "";
    public string LanguageId { get; init; } = "";
    public bool IsTimeToExecuteDfu { get; init; }
    public bool SilentUpdate { get; init; }
    public bool PolicyRequested { get; init; }
    public bool RecheckEveryDay { get; init; }
}
