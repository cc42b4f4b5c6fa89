using System.Collections.Generic;

namespace LensControlService.Interfaces.Dfu;

/// <summary>
/// Six camera PIDs written in decimal, not hexadecimal, so compare them with numeric product IDs.
/// </summary>
public static class DfuModePids
{
    /// <summary>
    /// PIDs of Valnenex Lens-supported cameras that can be detached while in DFU mode.
    /// </summary>
    public static readonly IEnumerable<int> Cameras = [37527, 37521, 37555, 37557, 37538, 37400];
}
