/*
 * Holds per-device silent update bookkeeping. A new instance starts pending, with LastAttempt at
 * DateTime.MinValue, zero attempts and empty identifiers.
 */
using LensControlService.Utilities;
using System;

namespace LensControlService.DfuExecution;

public sealed class SilentUpdatePolicyInfo
{
    public string TargetVersion { get; set; } = string.Empty;

    public bool SilentUpdatePending { get; set; } = true;

    public DateTime LastAttempt { get; set; } = DateTime.MinValue;

    public int AttemptCount { get; set; } = default;

    public string DeviceId { get; set; } = string.Empty;

    public string LensDeviceId { get; set; } = string.Empty;

    public int AllowUpdatePostponeTimes { get; set; } = default;

    public const int MaxAttempts = 3;
}
