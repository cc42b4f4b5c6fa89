namespace LensControlService.CloudConnectivity.GraphQl.LocalProductCatalog;

/// <summary>
/// Represents the filenames for the LocalProductCatalog.
/// </summary>
public sealed class LocalProductCatalogFileNames
{
    /// <summary>
    /// Represents the filename Firmware.
    /// </summary>
    public const string Firmware = "dfu.zip";

    /// <summary>
    /// Represents the filename of the JSON rules file.
    /// </summary>
    public const string RulesJson = "rules.json";
}
