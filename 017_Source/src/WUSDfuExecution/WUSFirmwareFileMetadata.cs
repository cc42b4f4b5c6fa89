namespace LensControlService.WUSDfuExecution;

/// <summary>
/// The content of a dfuMetadata*.json file that Windows Update drops beside a firmware file: the product id of the
/// devices it is for, its version and the firmware file's name.
/// </summary>
public sealed class WUSFirmwareFileMetadata
{
    public int Pid { get; set; }
    public string? Version { get; set; }
    public string? FileName { get; set; }
}
