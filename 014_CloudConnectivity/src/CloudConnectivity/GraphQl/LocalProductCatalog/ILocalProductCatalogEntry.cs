namespace LensControlService.CloudConnectivity.GraphQl.LocalProductCatalog;

/// <summary>
/// Represents data of a single product catalog entry with firmware zip file and the rules.
/// </summary>
public sealed class LocalProductCatalogEntry
{
    /// <summary>
    /// Gets and sets the path to the firmware file. Directory structoure /PID/dfu.zip.
    /// </summary>
    public string PathToFirmwareFile { get; set; } = "";

    /// <summary>
    /// Gets and sets the rules.
    /// </summary>
    public RulesJson? Rules { get; set; }
}
