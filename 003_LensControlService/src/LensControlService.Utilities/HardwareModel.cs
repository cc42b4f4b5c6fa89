using System;
using System.Collections.Generic;

namespace LensControlService.Utilities;

/// <summary>
/// The product catalogue's life-cycle facts of a hardware product.
/// </summary>
public record HardwareModel
{
    public DateTime? LaunchDate { get; init; }
    public DateTime? EndOfLifeDate { get; init; }
    public List<SupportedByClient>? SupportedByClients { get; init; }

    /// <summary>
    /// A client product and the lowest version of it that supports the hardware.
    /// </summary>
    public record SupportedByClient
    {
        public string ProductId { get; init; } = "";
        public string Version { get; init; } = "";
    }
}
