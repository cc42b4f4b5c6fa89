using System;
using LensControlService.Utilities;

namespace CallControl.Calls;

/// <summary>
/// Snapshot of a call's identity, direction, device path, line type, timing, state and user action.
/// </summary>
public class CallInfo
{
    /// <summary>
    /// Defaults keep the properties non-null: PluginGuid starts as Guid.Empty, Id and DevicePath
    /// start empty, and Type starts as "Call".
    /// </summary>
    public Guid PluginGuid { get; set; } = Guid.Empty;

    public string Id { get; set; } = string.Empty;

    public LensControlService.Utilities.CallDirection Direction { get; set; }
    public string DevicePath { get; set; } = string.Empty;

    public string Type { get; set; } = "Call";

    public LensControlService.Utilities.CallLineType LineType { get; set; }

    public int DurationMilliseconds { get; set; }

    public LensControlService.Utilities.CallStateName StateName { get; set; }

    public LensControlService.Utilities.CallUserAction UserAction { get; set; }
}
