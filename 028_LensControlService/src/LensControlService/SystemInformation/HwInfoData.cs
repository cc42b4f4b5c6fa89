/*
 * Init-only carrier for hardware details, with every value held as text and defaulting to an empty
 * string rather than null.
 */
namespace LensControlService.SystemInformation;

public sealed class HwInfoData
{
    public string Manufacturer { get; init; } = string.Empty;
    public string Architecture { get; init; } = string.Empty;
    public string TotalMemoryMb { get; init; } = string.Empty;
    public string CpuCount { get; init; } = string.Empty;
    public string CpuSpeedGhz { get; init; } = string.Empty;
    public string CpuClass { get; init; } = string.Empty;
}
