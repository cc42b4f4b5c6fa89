using System.Text.Json;
using LensControlService.Interfaces;
using LensControlService.Utilities;

namespace LensControlService.WUSDfuExecution;

/// <summary>
/// Reads the dfuMetadata*.json files that Windows Update drops.
/// </summary>
public static class WUSMetadataFileHandler
{
    public static WUSFirmwareFileMetadata? ReadDfuMetadataFromFile(IFileSystem fileSystem, string path) =>
        JsonSerializer.Deserialize<WUSFirmwareFileMetadata>(fileSystem.ReadAllText(path), DefaultJsonOptions.Deserialize);
}
