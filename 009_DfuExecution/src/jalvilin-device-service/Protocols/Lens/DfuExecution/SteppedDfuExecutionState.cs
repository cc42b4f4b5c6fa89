/*
 * Immutable per-device record of a stepped DFU run. Its string, status and list members default to
 * empty values rather than null.
 */
using LensControlService.Events;
using LensControlService.LensServiceApi.Messages;
using System.Collections.Generic;

namespace LensControlService.DfuExecution;

public record SteppedDfuExecutionState
{
    public string DeviceId { get; init; } = string.Empty;
    public DfuStatusChanged DFUStatus { get; init; } = new();
    public DfuExecutionType DfuType { get; init; }
    public bool IsLanguageUpdate { get; init; }
    public List<string> SteppedVersionsList { get; init; } = [];
}
